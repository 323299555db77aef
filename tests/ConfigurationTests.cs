/*
 * Drives the plugin's admin pages through the in-memory test host and checks the raw setting rows
 * they persist. Fields scrapes the settings form from the rendered HTML as a browser would submit
 * it, and With replaces chosen fields before posting. Setting reads rows by prefixed lowercase
 * name and store id, so absence (null) can be told apart from an empty value. Clients do not
 * follow redirects, so an accepted save shows as a 302 and a refused one re-renders the form with
 * 200.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Plugin.Misc.SalesChatbot.Domain;
using Nop.Plugin.Misc.SalesChatbot.Licensing;
using Nop.Plugin.Misc.SalesChatbot.Services;
using Nop.Services.Security;

namespace Nop.Plugin.Misc.SalesChatbot.Tests;

/// <summary>Admin configuration (settings, per-store overrides, reset, licence), getting started and the test page.</summary>
public class ConfigurationTests
{
    /// <summary>
    /// Serves both the settings page (GET) and its save action (POST).
    /// </summary>
    private const string Configure = "/Admin/SalesChatbotConfiguration/Configure";

    /// <summary>
    /// Returns null when no row exists for that store, which the override test uses to prove a
    /// per-store value was deleted; store 0 is the all-stores row.
    /// </summary>
    private static string Setting(StoreFactory store, string name, int storeId = 0) =>
        store.Table<Setting>().FirstOrDefault(setting => setting.Name == "saleschatbotsettings." + name && setting.StoreId == storeId)?.Value;

    /// <summary>The fields the settings form posts as a browser would: inputs, checked boxes, selected options, text areas.</summary>
    private static List<(string Name, string Value)> Fields(string html)
    {
        // Singleline lets the lazy .*? span lines, and it stops at the first closing form tag; if
        // the form is absent, Groups[1].Value is empty and only the save field is returned.
        var form = Regex.Match(html, "<form[^>]*id=\"scb-settings\"[^>]*>(.*?)</form>", RegexOptions.Singleline).Groups[1].Value;
        // Only double-quoted name="value" pairs are captured and their values HTML-decoded, so a
        // bare attribute such as checked without a value is not seen, and a repeated attribute
        // name makes ToDictionary throw.
        static Dictionary<string, string> Attributes(string tag) => Regex.Matches(tag, "([\\w-]+)=\"([^\"]*)\"")
            .ToDictionary(match => match.Groups[1].Value, match => WebUtility.HtmlDecode(match.Groups[2].Value));
        var fields = new List<(string, string)>();
        foreach (var input in Regex.Matches(form, "<input\\b[^>]*>").Select(match => Attributes(match.Value)))
        {
            // Named inputs are expected to carry a type attribute, because the indexer throws
            // without one. Unchecked checkboxes are skipped as a browser would skip them, but
            // hidden inputs are always posted.
            if (input.TryGetValue("name", out var name) && (input["type"] != "checkbox" || input.ContainsKey("checked")))
                fields.Add((name, input.GetValueOrDefault("value", string.Empty)));
        }
        foreach (Match select in Regex.Matches(form, "<select\\b[^>]*name=\"([^\"]+)\"[^>]*>(.*?)</select>", RegexOptions.Singleline))
        {
            var options = Regex.Matches(select.Groups[2].Value, "<option\\b[^>]*>").Select(match => Attributes(match.Value)).ToList();
            // Posts the selected option's value, or the first option's when none is marked, as a
            // browser does; a select with no options would throw at options[0].
            fields.Add((select.Groups[1].Value, (options.FirstOrDefault(option => option.ContainsKey("selected")) ?? options[0])["value"]));
        }
        foreach (Match area in Regex.Matches(form, "<textarea\\b[^>]*name=\"([^\"]+)\"[^>]*>(.*?)</textarea>", RegexOptions.Singleline))
            fields.Add((area.Groups[1].Value, WebUtility.HtmlDecode(area.Groups[2].Value.TrimStart('\r', '\n'))));
        // Adds the submit button's name and value, as a browser includes the button that was
        // clicked.
        fields.Add(("save", "save"));
        return fields;
    }

    /// <summary>
    /// Removes every field whose name appears in changes before appending them, so a checkbox and
    /// its same-named hidden input are replaced by one value.
    /// </summary>
    private static FormUrlEncodedContent With(List<(string Name, string Value)> fields, params (string Name, string Value)[] changes) =>
        StoreFactory.Form(fields.Where(field => changes.All(change => change.Name != field.Name)).Concat(changes).ToArray());

    /// <summary>
    /// Decodes entities so text such as ✔ Done can be matched literally.
    /// </summary>
    private static async Task<string> Page(HttpClient client, string url = Configure) => WebUtility.HtmlDecode(await client.GetStringAsync(url));

    /// <summary>
    /// Turning off redirects makes the post-save 302 visible to the assertions.
    /// </summary>
    private static HttpClient Client(StoreFactory store) => store.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    [Fact]
    public async Task Saving_stores_clamped_values_keeps_a_blank_api_key_and_a_refused_field_reshows_the_form()
    {
        using var store = new StoreFactory();
        var client = Client(store);
        var fields = Fields(await client.GetStringAsync(Configure));
        // Checks that the form renders these fields, including the key field and the select and
        // textarea types.
        foreach (var name in new[] { "Enabled", "BotName", "PrimaryColor", "AvatarPictureId", "QuickReplies", "OperationMode", "AiApiKey", "SpendCapAction", "ContentFilterWords", "LeadNotificationLanguageId" })
            Assert.Contains(fields, field => field.Name == name);

        // Position 7 and sensitivity -4 are out of range; the stored 1 and 0 show they are clamped
        // instead of rejected.
        var response = await client.PostAsync(Configure, With(fields, ("Enabled", "true"), ("BotName", "Ava"), ("Position", "7"),
            ("EngineSensitivity", "-4"), ("QuickReplies", "Shipping\nPayments"), ("AiApiKey", "sk-test-1"), ("MonthlySpendCapUsd", "20")));
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        // Booleans are stored in .NET's "True" form.
        Assert.Equal("True", Setting(store, "enabled"));
        Assert.Equal("Ava", Setting(store, "botname"));
        Assert.Equal("1", Setting(store, "position"));
        Assert.Equal("0", Setting(store, "enginesensitivity"));
        Assert.Equal("Shipping\nPayments", Setting(store, "quickreplies"));
        Assert.NotEmpty(Setting(store, "appearancetouchedutc"));
        var encrypted = Setting(store, "aiapikeyencrypted");
        // The stored value is the encrypted key; decrypting it with the store's encryption service
        // gives back the typed key.
        Assert.Equal("sk-test-1", store.Services.CreateScope().ServiceProvider.GetRequiredService<IEncryptionService>().DecryptText(encrypted));

        // Reloaded: the saved values come back, the key field stays blank and a blank key keeps the saved one.
        var page = await client.GetStringAsync(Configure);
        Assert.Contains("The settings were saved.", page);
        // The page shows a masked marker instead of the key.
        Assert.Contains("Configured ••••••••", WebUtility.HtmlDecode(page));
        fields = Fields(page);
        Assert.Contains(("BotName", "Ava"), fields);
        Assert.Contains(("AiApiKey", ""), fields);
        Assert.Contains(("Position", "1"), fields);
        await client.PostAsync(Configure, With(fields, ("BotName", "Ava 2")));
        Assert.Equal("Ava 2", Setting(store, "botname"));
        Assert.Equal(encrypted, Setting(store, "aiapikeyencrypted"));

        // An invalid color re-renders the form with 200 and an error, and nothing from that post
        // is saved, including the valid BotName.
        response = await client.PostAsync(Configure, With(fields, ("PrimaryColor", "blue"), ("BotName", "Refused")));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("Hex color (#RRGGBB).", await response.Content.ReadAsStringAsync());
        Assert.Equal("Ava 2", Setting(store, "botname"));
    }

    [Fact]
    public async Task A_per_store_override_is_saved_for_that_store_only_and_unchecking_it_falls_back()
    {
        using var store = new StoreFactory();
        var client = Client(store);
        // With only one store, no override checkboxes are rendered.
        Assert.DoesNotContain("_OverrideForStore", await client.GetStringAsync(Configure));
        var second = store.Services.GetRequiredService<INopDataProvider>().InsertEntity(new Store { Name = "Second", Url = "http://second.test/", Hosts = "second.test", DisplayOrder = 2 });
        // Switches the admin scope to the second store so the form shows override checkboxes and
        // saves per store.
        await client.GetAsync($"/Admin/Home/SetStoreScope?storeid={second.Id}");

        var fields = Fields(await client.GetStringAsync(Configure));
        Assert.Contains(("BotName_OverrideForStore", "false"), fields);
        // OperationMode has no override checkbox, so it can only be set for all stores.
        Assert.DoesNotContain(fields, field => field.Name == "OperationMode_OverrideForStore");
        // Theme changes without its override checked, so only the BotName override is written for
        // the second store.
        await client.PostAsync(Configure, With(fields, ("BotName", "Second bot"), ("BotName_OverrideForStore", "true"), ("Theme", "2")));
        Assert.Equal("Second bot", Setting(store, "botname", second.Id));
        Assert.Equal(string.Empty, Setting(store, "botname"));
        Assert.Null(Setting(store, "theme", second.Id));
        Assert.Equal("0", Setting(store, "theme"));

        fields = Fields(await client.GetStringAsync(Configure));
        Assert.Contains(("BotName", "Second bot"), fields);
        Assert.Contains(("BotName_OverrideForStore", "true"), fields);
        // Unchecking the override deletes the store's row (null), and the form then shows the
        // all-stores value, which is empty.
        await client.PostAsync(Configure, With(fields, ("BotName_OverrideForStore", "false")));
        Assert.Null(Setting(store, "botname", second.Id));
        Assert.Contains(("BotName", ""), Fields(await client.GetStringAsync(Configure)));
    }

    [Fact]
    public async Task A_key_the_embedded_public_key_did_not_sign_is_kept_in_trial_verify_online_records_its_failure_and_reset_keeps_the_key()
    {
        using var store = new StoreFactory();
        var (client, _) = await store.ClientWithTokenAsync(Configure);

        // In the test host online verification cannot complete, yet the action still redirects and
        // stores "unavailable" as its last error.
        Assert.Equal(HttpStatusCode.Redirect, (await client.PostAsync("/Admin/SalesChatbotConfiguration/VerifyLicenseOnline", StoreFactory.Form())).StatusCode);
        Assert.Equal("unavailable", Setting(store, "onlinevalidationlasterror"));
        var page = await client.GetStringAsync(Configure);
        Assert.Contains("Online validation is unavailable right now", page);
        Assert.Matches("Last attempt: \\d{4}-\\d\\d-\\d\\d \\d\\d:\\d\\d UTC\\s*\\(unavailable\\)", page);

        using var foreignKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var payload = Encoding.UTF8.GetBytes("{\"product\":\"Misc.SalesChatbot\",\"type\":\"Standard\",\"domains\":[\"localhost\"]}");
        // A newly generated P-256 key signs a well-formed payload, so only the signature check can
        // reject the assembled LSIG1.payload.signature key.
        var key = $"LSIG1.{LicenseBase64Url.Encode(payload)}.{LicenseBase64Url.Encode(foreignKey.SignData(payload, HashAlgorithmName.SHA256))}";
        await client.PostAsync("/Admin/SalesChatbotConfiguration/SaveLicense", StoreFactory.Form(("LicenseKey", key)));
        page = await client.GetStringAsync(Configure);
        // The key is saved although it is not valid, and the store stays on the free trial.
        Assert.Contains("The key was saved but no valid license applies to this domain", page);
        Assert.Contains("Free trial.", page);
        Assert.DoesNotContain("License activated", page);
        Assert.Equal(key, Setting(store, "licensekey"));

        // A save and then a reset; the reset puts BotName back to its empty default but keeps the
        // licence key.
        await client.PostAsync(Configure, With(Fields(page), ("BotName", "Ava")));
        await client.PostAsync("/Admin/SalesChatbotConfiguration/ResetConfiguration", StoreFactory.Form());
        Assert.Contains("The configuration was reset to its defaults.", await client.GetStringAsync(Configure));
        Assert.Equal(string.Empty, Setting(store, "botname"));
        Assert.Equal(key, Setting(store, "licensekey"));
    }

    [Fact]
    public async Task Trial_card_and_getting_started_show_the_stores_real_conversation_count_and_knowledge_can_be_marked_reviewed()
    {
        using var store = new StoreFactory();
        var (client, _) = await store.ClientWithTokenAsync("/Admin/SalesChatbotOnboarding/Index");
        var storeId = store.Table<Store>().First().Id;
        await store.WithScopeAsync(async services =>
        {
            // Conversations are created directly through the service for the first store, so the
            // trial count must come from stored rows.
            for (var i = 0; i < 3; i++)
                await services.GetRequiredService<IChatbotConversationService>().CreateAsync(storeId, 0, 1, "127.0.0.1");
            return 0;
        });

        Assert.Contains("3 of 10 conversations used this month.", await client.GetStringAsync(Configure));
        var page = await client.GetStringAsync("/Admin/SalesChatbotOnboarding/Index");
        Assert.Contains("3 of 10 conversations used this month.", page);
        // The onboarding steps must appear in this order.
        Assert.Matches("(?s)Turn on the chatbot.*Review your answers.*Make it yours.*Connect AI.*Capture customers", page);
        Assert.Contains("href=\"/Admin/SalesChatbotConfiguration/Configure#scb-appearance\"", page);
        // Before marking, step 2 shows Pending.
        Assert.Matches("(?s)data-step=\"2\">\\s*<strong>Review your answers</strong>\\s*<span[^>]*>\\s*Pending", page);

        // Marking redirects and stamps kbreviewedutc.
        var response = await client.PostAsync("/Admin/SalesChatbotOnboarding/MarkKnowledgeReviewed", StoreFactory.Form());
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.NotEmpty(Setting(store, "kbreviewedutc"));
        // Page decodes the HTML so the ✔ in the step badge can be matched literally.
        page = await Page(client, "/Admin/SalesChatbotOnboarding/Index");
        Assert.Contains("Marked as reviewed.", page);
        Assert.Matches("(?s)data-step=\"2\">\\s*<strong>Review your answers</strong>\\s*<span[^>]*>\\s*✔ Done", page);
        // Once the answers are marked as reviewed, the button to mark them is gone.
        Assert.DoesNotContain("I reviewed them", page);
    }

    [Fact]
    public async Task The_test_page_answers_a_starter_question_in_the_chosen_language_with_diagnostics_and_writes_no_conversation()
    {
        using var store = new StoreFactory();
        var (client, _) = await store.ClientWithTokenAsync("/Admin/SalesChatbotTest/Index");
        var page = await client.GetStringAsync("/Admin/SalesChatbotTest/Index");
        Assert.Contains("Browse products", page);
        Assert.Contains("Ver productos", page);

        // The English and the Spanish question both hit the hours entry, whose answer contains
        // "24/7", under language ids 1 and 2.
        foreach (var (languageId, question) in new[] { (1, "What are your business hours?"), (2, "¿Cuál es su horario de atención?") })
        {
            var response = await client.PostAsync("/Admin/SalesChatbotTest/Message", StoreFactory.Form(("text", question),
                ("historyJson", "[{\"role\":\"user\",\"text\":\"hi\"}]"), ("modeOverride", "0"), ("languageId", languageId.ToString())));
            var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
            Assert.True(json.GetProperty("ok").GetBoolean());
            Assert.Contains("24/7", json.GetProperty("reply").GetProperty("answerHtml").GetString());
            var diagnostics = json.GetProperty("diagnostics");
            Assert.Equal(question, diagnostics.GetProperty("question").GetString());
            Assert.Equal("Knowledge base", diagnostics.GetProperty("source").GetString());
            Assert.Equal("Answers directly", diagnostics.GetProperty("band").GetString());
            Assert.Equal("Without AI (free)", diagnostics.GetProperty("mode").GetString());
            Assert.StartsWith("/Admin/ChatbotKnowledge/Edit/", diagnostics.GetProperty("entryUrl").GetString());
            Assert.True(diagnostics.GetProperty("score").GetDecimal() > 0);
        }

        // Test-page messages leave no conversation rows behind.
        Assert.Empty(store.Table<ChatbotConversation>().ToList());
    }
}
