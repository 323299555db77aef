/*
 * Integration tests for the admin knowledge base: creating and editing answers, validation, the
 * trial cap on active answers, CSV export and re-import, and the tester endpoints. Each test
 * starts from the 16 seeded entries of a fresh StoreFactory, changes them through the admin forms,
 * and reads back the database or the reply engine. Several tests first switch entries inactive
 * with SQL so the active count sits at a known point against the trial limit of 10.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Nop.Plugin.Misc.SalesChatbot.Domain;
using Nop.Plugin.Misc.SalesChatbot.Services;

namespace Nop.Plugin.Misc.SalesChatbot.Tests;

/// <summary>Admin knowledge base: list, create, edit, tester, CSV export and import (job 6).</summary>
public class KnowledgeTests
{
    /// <summary>
    /// Route prefix shared by every knowledge admin action below.
    /// </summary>
    private const string Url = "/Admin/ChatbotKnowledge/";
    private const string GiftQuestion = "Do you offer gift wrapping?";

    /// <summary>
    /// Builds an edit form. Active is sent twice, the way an MVC checkbox posts its value followed
    /// by the hidden "false", and model binding takes the first value. Any extra fields follow.
    /// </summary>
    private static FormUrlEncodedContent Entry(string question, string answer, bool active, params (string Name, string Value)[] more) =>
        StoreFactory.Form([("Question", question), ("AnswerHtml", answer), ("Active", active ? "true" : "false"), ("Active", "false"), .. more]);

    private static async Task<JsonElement> PostJsonAsync(HttpClient client, string action, params (string Name, string Value)[] fields)
    {
        var response = await client.PostAsync(Url + action, StoreFactory.Form(fields));
        response.EnsureSuccessStatusCode();
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    /// <summary>
    /// Pulls the text of the validation message element tied to a field out of the page and
    /// HTML-decodes it. Returns an empty string when no such element exists.
    /// </summary>
    private static string ValidationMessage(string page, string field) =>
        WebUtility.HtmlDecode(Regex.Match(page, $"data-valmsg-for=\"{field}\"[^>]*>([^<]*)<").Groups[1].Value);

    /// <summary>
    /// Looks an entry up by its exact question and fails unless exactly one matches.
    /// </summary>
    private static ChatbotKnowledgeEntry Find(StoreFactory store, string question) =>
        store.Table<ChatbotKnowledgeEntry>().Single(entry => entry.Question == question);

    [Fact]
    public async Task Created_entry_is_listed_by_its_filters_and_answered_by_the_engine()
    {
        using var store = new StoreFactory();
        var (client, _) = await store.ClientWithTokenAsync();
        store.Execute("UPDATE LS_SCB_KnowledgeEntry SET Active = $active WHERE LanguageId = $languageId", ("$active", false), ("$languageId", 2)); // 8 active: room under the trial's 10

        // The keywords carry spaces, a case-differing duplicate and empty items. save-continue
        // asks for a redirect back to the edit page.
        var response = await client.PostAsync(Url + "Create", Entry(GiftQuestion, "<p>Yes, it is free.</p>", true,
            ("Keywords", " wrapping, gift ,Gift,"), ("CategoryId", "60"), ("LanguageId", "0"), ("DisplayOrder", "2"), ("save-continue", ""),
            ("ButtonsJson", "[{\"label\":\"Shop now\",\"action\":\"url\",\"value\":\"/\"}]")));

        var entry = Find(store, GiftQuestion);
        Assert.Equal($"{Url}Edit/{entry.Id}", response.Headers.Location?.OriginalString);
        Assert.True(entry.Active);
        // The stored keywords are trimmed, empty items are dropped, and "Gift" is dropped as a
        // duplicate of "gift", leaving ["wrapping","gift"].
        Assert.Equal("[\"wrapping\",\"gift\"]", entry.KeywordsJson);
        // The engine must answer the keywords directly with the new entry, its answer and its one
        // button.
        var result = await store.WithScopeAsync(services => services.GetRequiredService<IChatbotEngineService>().EvaluateAsync("gift wrapping", 1, 1));
        Assert.Equal((ChatbotReplyBand.Auto, entry.Id, "<p>Yes, it is free.</p>"), (result.Band, result.MatchedEntryId, result.AnswerHtml));
        Assert.Equal("Shop now", Assert.Single(result.Buttons).Label);

        // The category filter is shifted by one (0 = all), the active filter is 1 = yes, 2 = no.
        var grid = await PostJsonAsync(client, "List", ("Draw", "4"), ("Start", "0"), ("Length", "15"),
            ("SearchKeywords", "wrapping"), ("SearchCategoryId", "61"), ("SearchActiveId", "1"));
        // The draw value 4 must be echoed back. The filtered result has exactly one entry, the new
        // one.
        Assert.Equal((4, 1), (grid.GetProperty("draw").GetInt32(), grid.GetProperty("recordsTotal").GetInt32()));
        Assert.Equal(entry.Id, grid.GetProperty("data")[0].GetProperty("id").GetInt32());
        grid = await PostJsonAsync(client, "List", ("Draw", "5"), ("Start", "0"), ("Length", "5"), ("SearchActiveId", "2"));
        // Of the 16 seeds, the 8 in language 2 were made inactive, so 8 entries match. A page
        // length of 5 returns 5 of them.
        Assert.Equal((8, 5), (grid.GetProperty("recordsFiltered").GetInt32(), grid.GetProperty("data").GetArrayLength()));
        Assert.Contains($"value=\"{GiftQuestion}\"", await client.GetStringAsync($"{Url}Edit/{entry.Id}"));
    }

    [Fact]
    public async Task Invalid_entry_comes_back_with_its_messages_and_nothing_is_stored()
    {
        using var store = new StoreFactory();
        var (client, _) = await store.ClientWithTokenAsync();
        var count = store.Table<ChatbotKnowledgeEntry>().Count();

        // An empty create returns the form again with status 200 rather than redirecting, and
        // nothing is added.
        var response = await client.PostAsync(Url + "Create", Entry("", "", true, ("save", "")));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var page = await response.Content.ReadAsStringAsync();
        Assert.Equal("The question as a customer would ask it. It also counts as a match phrase.", ValidationMessage(page, "Question"));
        Assert.StartsWith("What the assistant replies.", ValidationMessage(page, "AnswerHtml"));
        Assert.Equal(count, store.Table<ChatbotKnowledgeEntry>().Count());

        var first = store.Table<ChatbotKnowledgeEntry>().First();
        // A question of only "ab" fails validation on edit, and the stored answer stays as it was.
        page = await (await client.PostAsync(Url + "Edit", Entry("ab", "<p>Changed</p>", true, ("Id", first.Id.ToString()), ("save", "")))).Content.ReadAsStringAsync();
        Assert.StartsWith("The question as a customer would ask it.", ValidationMessage(page, "Question"));
        Assert.Equal(first.AnswerHtml, store.Table<ChatbotKnowledgeEntry>().Single(entry => entry.Id == first.Id).AnswerHtml);
    }

    [Fact]
    public async Task Activation_beyond_the_trial_limit_is_saved_inactive_with_the_warning()
    {
        using var store = new StoreFactory();
        var (client, _) = await store.ClientWithTokenAsync();
        store.Execute("UPDATE LS_SCB_KnowledgeEntry SET Active = $active WHERE Id > $id", ("$active", false), ("$id", 10)); // exactly 10 active

        // A new active entry past the cap is still added, but it is saved inactive and the list
        // page shows the notice and the warning.
        var response = await client.PostAsync(Url + "Create", Entry(GiftQuestion, "<p>Yes.</p>", true, ("save", "")));
        Assert.Equal(Url + "List", response.Headers.Location?.OriginalString);
        Assert.False(Find(store, GiftQuestion).Active);
        var page = WebUtility.HtmlDecode(await client.GetStringAsync(Url + "List"));
        Assert.Contains("The answer was added.", page);
        Assert.Contains("You reached the free trial limit of 10 active answers, so this one was saved as INACTIVE.", page);

        // Saving an entry that is already active is no activation; activating an inactive one is capped.
        await client.PostAsync(Url + "Edit", Entry("What are your business hours?", "<p>9 to 6.</p>", true, ("Id", Find(store, "What are your business hours?").Id.ToString()), ("save", "")));
        Assert.Equal((true, "<p>9 to 6.</p>"), (Find(store, "What are your business hours?").Active, Find(store, "What are your business hours?").AnswerHtml));
        // Re-saving the inactive gift entry as active is an activation past the cap, so it stays
        // inactive and the active count remains 10.
        await client.PostAsync(Url + "Edit", Entry(GiftQuestion, "<p>Yes.</p>", true, ("Id", Find(store, GiftQuestion).Id.ToString()), ("save", "")));
        Assert.False(Find(store, GiftQuestion).Active);
        Assert.Equal(10, store.Table<ChatbotKnowledgeEntry>().Count(entry => entry.Active));
    }

    [Fact]
    public async Task Exported_csv_imports_back_as_updates_and_reports_the_skipped_line()
    {
        using var store = new StoreFactory();
        var (client, token) = await store.ClientWithTokenAsync();
        // Filling the linked product, category and topic on entry 1 makes the round trip carry
        // those columns too.
        store.Execute("UPDATE LS_SCB_KnowledgeEntry SET LinkedProductId = $id, LinkedCategoryId = $id, LinkedTopicId = $id WHERE Id = $id", ("$id", 1));
        var before = store.Table<ChatbotKnowledgeEntry>().OrderBy(entry => entry.Id).ToList();
        // The compared columns, with buttons normalised through ParseButtons and then serialised,
        // so the check compares button content rather than raw JSON text.
        static object Columns(ChatbotKnowledgeEntry entry) => (entry.Id, entry.Question, entry.KeywordsJson, entry.SynonymsJson, entry.CategoryId,
            entry.LanguageId, entry.Active, entry.DisplayOrder, JsonSerializer.Serialize(ChatbotEngineService.ParseButtons(entry.ButtonsJson)),
            entry.LinkedProductId, entry.LinkedCategoryId, entry.LinkedTopicId);

        var csv = await client.GetStringAsync(Url + "ExportCsv");
        // Changes one answer, then appends a row with an empty answer that the import must skip.
        csv = csv.Replace("Our online store is open 24/7", "We are open day and night") + "A question without answer,,x|y,,General,en,true,1\n";
        // The import form carries the antiforgery token and the file under the field name
        // importFile.
        using var form = new MultipartFormDataContent { { new StringContent(token), "__RequestVerificationToken" } };
        form.Add(new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes(csv)), "importFile", "knowledge.csv");
        Assert.Equal(HttpStatusCode.Redirect, (await client.PostAsync(Url + "ImportCsv", form)).StatusCode);

        var page = await client.GetStringAsync(Url + "List");
        // Every exported row matches an existing entry, so all 16 are updates and none are
        // created.
        Assert.Contains("Import finished: 0 created, 16 updated, 1 skipped.", page);
        // The appended row comes after the header and the 16 exported rows, so it is reported as
        // row 16 + 2 = 18.
        Assert.Contains($"Skipped rows: {before.Count + 2}", page);
        var after = store.Table<ChatbotKnowledgeEntry>().OrderBy(entry => entry.Id).ToList();
        // Apart from the edited answer, every compared column is unchanged after the round trip.
        Assert.Equal(before.Select(Columns), after.Select(Columns));
        Assert.StartsWith("<p>We are open day and night", Find(store, "What are your business hours?").AnswerHtml);
    }

    [Fact]
    public async Task Tester_returns_band_and_score_and_the_ai_preview_its_outcome()
    {
        using var store = new StoreFactory();
        var (client, _) = await store.ClientWithTokenAsync();

        // An exact seeded question scores 100 and is answered directly.
        var known = await PostJsonAsync(client, "Test", ("text", "What payment methods do you accept?"));
        Assert.Equal((true, "Auto", "Answers directly", 100, "What payment methods do you accept?"),
            (known.GetProperty("success").GetBoolean(), known.GetProperty("message").GetString(), known.GetProperty("bandLabel").GetString(),
             known.GetProperty("score").GetInt32(), known.GetProperty("matchedQuestion").GetString()));
        Assert.StartsWith("<p>You can see every payment method", known.GetProperty("answerHtml").GetString());

        // A plural in "es" meets its singular that ends in "e".
        var plural = await PostJsonAsync(client, "Test", ("text", "exchanges"));
        Assert.Equal(("Auto", "Can I return or exchange a product?"), (plural.GetProperty("message").GetString(), plural.GetProperty("matchedQuestion").GetString()));

        // Words matching nothing fall back with a score of 0.
        var unknown = await PostJsonAsync(client, "Test", ("text", "zebra quantum"));
        Assert.Equal(("Fallback", 0), (unknown.GetProperty("message").GetString(), unknown.GetProperty("score").GetInt32()));

        // AI answers are off by default, so the AI preview returns success false with this
        // message.
        var ai = await PostJsonAsync(client, "TestAi", ("text", "What payment methods do you accept?"));
        Assert.Equal((false, "AI answers are off. Turn them on in the configuration to preview."),
            (ai.GetProperty("success").GetBoolean(), ai.GetProperty("message").GetString()));
    }
}
