/*
 * Drives the chatbot end to end through StoreFactory's HTTP client and checks its effects through
 * StoreFactory's table reads. Set changes settings inside a service scope, Open turns the bot on
 * and hands back a client, and Post, Say and Text send forms to /saleschatbot/{action} and read
 * the JSON reply. Tests often save new settings mid-test and expect the next request to use them.
 * Elapsed time is simulated by rewriting timestamps in LS_SCB_Conversation with store.Execute
 * instead of waiting.
 */
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Nop.Core.Domain.Messages;
using Nop.Plugin.Misc.SalesChatbot.Domain;
using Nop.Services.Configuration;

namespace Nop.Plugin.Misc.SalesChatbot.Tests;

/// <summary>Storefront widget, chat (init, message) and lead capture, through the store's pages and public endpoints.</summary>
public class WidgetChatTests
{
    /// <summary>
    /// Loads, mutates and saves the whole settings object, so fields the change leaves alone keep
    /// their stored values and successive calls add up; the 0 returned from the scope callback is
    /// discarded.
    /// </summary>
    private static Task Set(StoreFactory store, Action<SalesChatbotSettings> change) => store.WithScopeAsync(async services =>
    {
        var settingService = services.GetRequiredService<ISettingService>();
        var settings = await settingService.LoadSettingAsync<SalesChatbotSettings>();
        change(settings);
        await settingService.SaveSettingAsync(settings);
        return 0;
    });

    /// <summary>Enables the chatbot (with any other change) and returns a client carrying the widget's antiforgery token.</summary>
    private static async Task<HttpClient> Open(StoreFactory store, Action<SalesChatbotSettings> change = null)
    {
        // Enabled is set before the caller's change runs, so a change could still turn it off
        // again.
        await Set(store, settings => { settings.Enabled = true; change?.Invoke(settings); });
        return (await store.ClientWithTokenAsync("/")).Client;
    }

    /// <summary>
    /// EnsureSuccessStatusCode throws on any non-success status, so tests that expect 400, 404 or a
    /// rate-limit rejection call PostAsync directly instead.
    /// </summary>
    private static async Task<JsonElement> Post(HttpClient client, string action, params (string, string)[] fields)
    {
        var response = await client.PostAsync("/saleschatbot/" + action, StoreFactory.Form(fields));
        response.EnsureSuccessStatusCode();
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    /// <summary>
    /// An empty guid asks the server for a new conversation; the reply's conversationGuid is what
    /// later calls pass back to stay in it.
    /// </summary>
    private static async Task<JsonElement> Say(HttpClient client, string text, string guid = "") =>
        await Post(client, "message", ("conversationGuid", guid), ("text", text));

    private static string Text(JsonElement reply) => reply.GetProperty("reply").GetProperty("text").GetString();

    [Fact]
    public async Task Widget_renders_with_its_settings_or_stays_empty_by_enabled_pages_and_checkout()
    {
        using var store = new StoreFactory();
        var client = store.CreateClient();
        // Before any settings are saved, the home page renders no launcher.
        Assert.DoesNotContain("scb-launcher", await client.GetStringAsync("/"));

        await Set(store, settings =>
        {
            (settings.Enabled, settings.ShowOnPages, settings.HideOnCheckout) = (true, 0, false);
            (settings.PrimaryColor, settings.Theme, settings.Position, settings.MaxMessageLength) = ("#FFEE00", 2, 1, 300);
        });
        var home = await client.GetStringAsync("/");
        Assert.Contains("id=\"scb-launcher\"", home);
        Assert.Contains("name=\"__RequestVerificationToken\"", home);
        Assert.Contains("class=\"scb-theme-2\"", home);
        // The stored "#FFEE00" is rendered lowercased as "#ffee00", paired with the dark contrast
        // color #111827.
        Assert.Contains("--scb-primary:#ffee00;--scb-contrast:#111827", home);
        // Position 1 puts the launcher 20px from the left edge.
        Assert.Contains("left:20px", home);
        Assert.Contains("maxlength=\"300\"", home);
        Assert.Contains("\"initUrl\":\"/saleschatbot/init\"", home);
        // With ShowOnPages 0 and HideOnCheckout false, the widget appears even on checkout.
        Assert.Contains("scb-launcher", await client.GetStringAsync("/checkout"));

        // Checkout is hidden by HideOnCheckout or by ShowOnPages 1; ShowOnPages 2 keeps home, catalog and product pages only.
        foreach (var (pages, hide) in new[] { (0, true), (1, false), (2, false) })
        {
            await Set(store, settings => (settings.ShowOnPages, settings.HideOnCheckout) = (pages, hide));
            Assert.DoesNotContain("scb-launcher", await client.GetStringAsync("/checkout"));
            // The product page keeps the widget in every one of the three combinations.
            Assert.Contains("scb-launcher", await client.GetStringAsync("/wireless-headphones"));
        }
    }

    [Fact]
    public async Task Init_returns_greeting_quick_replies_and_the_history_in_the_working_language()
    {
        using var store = new StoreFactory();
        var client = await Open(store);

        // With no guid there is no conversation yet, so the history comes back empty.
        var init = await Post(client, "init", ("conversationGuid", ""));
        Assert.StartsWith("Hi! I'm here to help", init.GetProperty("greeting").GetString());
        Assert.Equal(["Browse products", "Shipping", "Payments", "Talk to someone"], init.GetProperty("quickReplies").EnumerateArray().Select(reply => reply.GetString()));
        Assert.True(init.GetProperty("trial").GetBoolean());
        Assert.False(init.GetProperty("locked").GetBoolean());
        Assert.Empty(init.GetProperty("messages").EnumerateArray());

        var guid = (await Say(client, "Do you ship?")).GetProperty("conversationGuid").GetString();
        // Replays the conversation just started: the user's text first, then the bot's answer as
        // HTML.
        var messages = (await Post(client, "init", ("conversationGuid", guid))).GetProperty("messages").EnumerateArray().ToList();
        Assert.Equal(("user", "Do you ship?"), (messages[0].GetProperty("role").GetString(), messages[0].GetProperty("text").GetString()));
        Assert.Equal("bot", messages[1].GetProperty("role").GetString());
        Assert.StartsWith("<p>Yes, we ship", messages[1].GetProperty("html").GetString());

        // Custom quick replies: one per line, cut to 30 characters, at most 6.
        await Set(store, settings => settings.QuickReplies = new string('a', 40) + "\nb\n\nc\nd\ne\nf\ng");
        var replies = (await Post(client, "init", ("conversationGuid", ""))).GetProperty("quickReplies").EnumerateArray().Select(reply => reply.GetString()).ToList();
        // The 40-character line is cut to 30, the blank line is skipped, and "g", the seventh
        // entry, is dropped by the limit of 6.
        Assert.Equal([new string('a', 30), "b", "c", "d", "e", "f"], replies);

        // Language 2 becomes the working language for this client, and the greeting then starts
        // with the Spanish "¡Hola!".
        await client.GetAsync("/Common/SetLanguage?langid=2&returnUrl=/");
        Assert.StartsWith("¡Hola!", (await Post(client, "init", ("conversationGuid", ""))).GetProperty("greeting").GetString());

        // Without the antiforgery token the endpoints refuse the post.
        Assert.Equal(HttpStatusCode.BadRequest, (await store.CreateClient().PostAsync("/saleschatbot/init", StoreFactory.Form())).StatusCode);
    }

    [Fact]
    public async Task Message_answers_each_kind_of_question_with_its_reply()
    {
        using var store = new StoreFactory();
        var client = await Open(store);

        var ship = await Say(client, "Do you ship?");
        var guid = ship.GetProperty("conversationGuid").GetString();
        var reply = ship.GetProperty("reply");
        Assert.StartsWith("<p>Yes, we ship", reply.GetProperty("answer").GetString());
        var button = reply.GetProperty("buttons")[0];
        Assert.Equal(("Browse products", "url", "/"), (button.GetProperty("label").GetString(), button.GetProperty("action").GetString(), button.GetProperty("value").GetString()));

        // The product question yields exactly one product card, with its formatted price, page URL
        // and an image URL sized 200.
        var product = (await Say(client, "do you have wireless headphones?", guid)).GetProperty("reply").GetProperty("products").EnumerateArray().Single();
        Assert.Equal(("Wireless Headphones", "$79.99", "/wireless-headphones"),
            (product.GetProperty("name").GetString(), product.GetProperty("price").GetString(), product.GetProperty("url").GetString()));
        Assert.EndsWith("/picture/1?size=200", product.GetProperty("image").GetString());

        // An insult gets the fixed deflection and no lead offer, while unknown text below gets the
        // fallback and does offer a lead.
        var filtered = await Say(client, "you are stupid", guid);
        Assert.Equal("I am here to help with questions about our store and products.", Text(filtered));
        Assert.False(filtered.GetProperty("reply").GetProperty("offerLead").GetBoolean());

        var nonsense = await Say(client, "xyzzy plugh", guid);
        Assert.StartsWith("I do not have an answer for that yet.", Text(nonsense));
        Assert.True(nonsense.GetProperty("reply").GetProperty("offerLead").GetBoolean());

        // A single keyword shared by two entries: below the cautious auto cutoff it offers both.
        await Set(store, settings => settings.EngineSensitivity = 0);
        var ambiguous = (await Say(client, "shipment", guid)).GetProperty("reply");
        Assert.Equal("Did you mean…?", ambiguous.GetProperty("text").GetString());
        Assert.Equal(["Do you ship? How long does delivery take?", "How can I track my order?"],
            ambiguous.GetProperty("options").EnumerateArray().Select(option => option.GetProperty("question").GetString()));

        // All five messages reuse one guid, so there is a single conversation, and each exchange
        // stores a user and a bot message: 5 × 2 = 10 rows.
        Assert.Single(store.Table<ChatbotConversation>());
        Assert.Equal(10, store.Table<ChatbotMessage>().Count());
    }

    [Fact]
    public async Task Message_guards_empty_long_fast_full_and_expired_conversations()
    {
        using var store = new StoreFactory();
        // A 20-character limit and one message a minute make the length and speed guards easy to
        // trip.
        var client = await Open(store, settings => (settings.MaxMessageLength, settings.RateLimitMessagesPerMinute) = (20, 1));

        // Whitespace-only text counts as empty, and 21 characters is one over the limit; neither
        // reply creates a conversation.
        Assert.Equal("Could you tell me a bit more?", Text(await Say(client, "   ")));
        Assert.Equal("That message is too long. Could you summarize it?", Text(await Say(client, new string('x', 21))));
        Assert.Empty(store.Table<ChatbotConversation>());

        var guid = (await Say(client, "Do you ship?")).GetProperty("conversationGuid").GetString();
        // A second message within the same minute exceeds the limit of 1 per minute.
        Assert.StartsWith("You are sending messages very quickly", Text(await Say(client, "Do you ship?", guid)));

        // Lowering the cap to 2 makes the conversation that already holds an exchange full, and
        // the refusal offers a lead.
        await Set(store, settings => settings.MaxMessagesPerConversation = 2);
        var full = await Say(client, "Do you ship?", guid);
        Assert.StartsWith("This conversation reached its length limit.", Text(full));
        Assert.True(full.GetProperty("reply").GetProperty("offerLead").GetBoolean());

        // Past the session timeout the conversation is not resumed: history is gone and a new one starts.
        store.Execute("UPDATE LS_SCB_Conversation SET LastMessageOnUtc = datetime('now', $age)", ("$age", "-31 minutes"));
        Assert.Empty((await Post(client, "init", ("conversationGuid", guid))).GetProperty("messages").EnumerateArray());
        var fresh = await Say(client, "Do you ship?", guid);
        // The stale guid is not reused: the server returns a new one and the old row stays,
        // leaving two conversations.
        Assert.NotEqual(guid, fresh.GetProperty("conversationGuid").GetString());
        Assert.Equal(2, store.Table<ChatbotConversation>().Count());
    }

    [Fact]
    public async Task Trial_locks_new_conversations_after_ten_a_month_but_lets_a_running_one_go_on()
    {
        using var store = new StoreFactory();
        var client = await Open(store);

        // This conversation counts as the first of the ten; the loop starts nine more, each
        // without a guid.
        var running = (await Say(client, "Do you ship?")).GetProperty("conversationGuid").GetString();
        for (var started = 1; started < 10; started++)
            await Say(client, "Do you ship?");

        // The eleventh new conversation is refused with a lead offer and is not stored, as the
        // count of 10 below shows.
        var refused = await Say(client, "Do you ship?");
        Assert.StartsWith("The assistant is taking a break right now.", Text(refused));
        Assert.True(refused.GetProperty("reply").GetProperty("offerLead").GetBoolean());
        var init = await Post(client, "init", ("conversationGuid", ""));
        Assert.True(init.GetProperty("locked").GetBoolean());
        Assert.StartsWith("The assistant is taking a break right now.", init.GetProperty("unavailable").GetString());
        Assert.Equal(10, store.Table<ChatbotConversation>().Count());

        // Passing the guid of a conversation started before the limit bypasses the lock, and it
        // still gets normal answers.
        Assert.False((await Post(client, "init", ("conversationGuid", running))).GetProperty("locked").GetBoolean());
        Assert.StartsWith("<p>Yes, we ship", (await Say(client, "Do you ship?", running)).GetProperty("reply").GetProperty("answer").GetString());
    }

    [Fact]
    public async Task Lead_is_validated_screened_and_stored_with_a_note_and_an_owner_email()
    {
        using var store = new StoreFactory();
        var client = await Open(store);
        var guid = (await Say(client, "I want to talk to a person")).GetProperty("conversationGuid").GetString();
        (string, string)[] Lead(string name, string email, string website = "") =>
            [("conversationGuid", guid), ("name", name), ("email", email), ("phone", "555 0100"), ("message", "Call me"), ("website", website)];
        const string thanks = "Thank you! We received your details and will contact you soon.";

        var invalid = await Post(client, "lead", Lead("A", "ann@"));
        Assert.False(invalid.GetProperty("ok").GetBoolean());
        // A one-letter name and an address with no domain fail together, and the errors object
        // lists name before email.
        Assert.Equal(["name", "email"], invalid.GetProperty("errors").EnumerateObject().Select(error => error.Name));

        // The honeypot and a lead within 3 seconds of the conversation's start are thanked but not stored.
        Assert.Equal(thanks, (await Post(client, "lead", Lead("Ann", "ann@example.com", "http://spam.example"))).GetProperty("message").GetString());
        // This lead arrives within 3 seconds of the conversation's start, so it is thanked but
        // dropped.
        Assert.Equal(thanks, (await Post(client, "lead", Lead("Ann", "ann@example.com"))).GetProperty("message").GetString());
        Assert.Empty(store.Table<ChatbotLead>());

        // Backdating CreatedOnUtc by a minute lets the same lead past the 3-second check.
        store.Execute("UPDATE LS_SCB_Conversation SET CreatedOnUtc = datetime('now', $age)", ("$age", "-1 minutes"));
        Assert.Equal(thanks, (await Post(client, "lead", Lead("Ann", "ann@example.com"))).GetProperty("message").GetString());
        var lead = store.Table<ChatbotLead>().Single();
        var conversation = store.Table<ChatbotConversation>().Single();
        Assert.Equal(("Ann", "ann@example.com", "555 0100", "Call me", conversation.Id), (lead.Name, lead.Email, lead.Phone, lead.Message, lead.ConversationId));
        // The thank-you text is also appended to the conversation as its latest message.
        Assert.Equal(thanks, store.Table<ChatbotMessage>().OrderByDescending(message => message.Id).First().Text);
        var email = store.Table<QueuedEmail>().Single();
        // One email is queued for the store's address, with the store name in brackets and the
        // lead's name in the subject.
        Assert.Equal(("store@example.test", "[Example Store] New lead from the chat: Ann"), (email.To, email.Subject));
        Assert.Contains("ann@example.com", email.Body);

        // With lead capture off, init says so, the endpoint refuses and the widget's script offers no lead button.
        await Set(store, settings => settings.LeadCaptureEnabled = false);
        // With capture off the lead endpoint answers 404, and init reports leadCapture false.
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsync("/saleschatbot/lead", StoreFactory.Form(Lead("Ann", "ann@example.com")))).StatusCode);
        Assert.False((await Post(client, "init", ("conversationGuid", guid))).GetProperty("leadCapture").GetBoolean());
        // The page still carries the script's check, since the leadCapture flag is tested in the
        // browser, not when the page is rendered.
        Assert.Contains("if (leadCapture) chip(bar, button.label, openLead);", await client.GetStringAsync("/"));
    }

    [Fact]
    public async Task Rate_limiter_allows_60_chat_and_5_lead_requests_a_minute_per_address()
    {
        using var store = new StoreFactory();
        var client = await Open(store);
        // Reads the configured rejection status so the test does not depend on a particular code.
        var rejected = (HttpStatusCode)store.Services.GetRequiredService<IOptions<RateLimiterOptions>>().Value.RejectionStatusCode;

        // Only a bad email is sent: init and lead still answer 200, a lead then reports validation
        // errors, so every accepted request counts against its limit.
        async Task<HttpStatusCode> Hit(string action) => (await client.PostAsync("/saleschatbot/" + action, StoreFactory.Form(("email", "bad")))).StatusCode;
        // Sixty init calls use up the chat budget, so the next request, to message, is rejected:
        // both endpoints share one limit.
        for (var request = 0; request < 60; request++)
            Assert.Equal(HttpStatusCode.OK, await Hit("init"));
        Assert.Equal(rejected, await Hit("message"));

        // Lead has its own budget of 5: it still succeeds after chat is exhausted, and the sixth
        // lead request is rejected.
        for (var request = 0; request < 5; request++)
            Assert.Equal(HttpStatusCode.OK, await Hit("lead"));
        Assert.Equal(rejected, await Hit("lead"));
    }
}
