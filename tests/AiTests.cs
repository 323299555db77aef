/*
 * Exercises the chatbot's AI path by giving the named "sales-chatbot-ai" HTTP client a scripted
 * handler that records every request and answers by call number. Each test builds its store
 * through AiStoreAsync, which clears the AI service's static dictionaries and saves
 * OpenAI-compatible settings with an encrypted key. The test then drives the storefront endpoint,
 * the engine service, the Anthropic provider or the admin endpoints. Assertions read the handler's
 * recorded calls, the usage-counter and message tables and the queued emails. The call count is
 * kept for the whole test, so a script's call numbers count provider requests, not turns.
 */
using System.Collections;
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Messages;
using Nop.Plugin.Misc.SalesChatbot.Domain;
using Nop.Plugin.Misc.SalesChatbot.Services;
using Nop.Plugin.Misc.SalesChatbot.Services.Ai;
using Nop.Services.Configuration;
using Nop.Services.Security;

namespace Nop.Plugin.Misc.SalesChatbot.Tests;

/// <summary>The AI path: provider calls answered by a test handler on the "sales-chatbot-ai" client.</summary>
public class AiTests
{
    // No seeded knowledge entry or product matches it, so the rules can only fall back.
    private const string Question = "Could somebody engrave initials on a gift for grandma?";
    /// <summary>
    /// The exact reply the tests expect when the AI is skipped or fails and the rules fall back, so
    /// comparing with it proves the rules answered.
    /// </summary>
    private const string NoMatch = "I do not have an answer for that yet. Would you like to leave your details so a person follows up?";

    /// <summary>
    /// Records each request with its parsed JSON body, then passes the 1-based count of calls so
    /// far to the script to pick a reply. A script that throws makes SendAsync throw after the
    /// request is already recorded, which is how a refused connection is simulated.
    /// </summary>
    private sealed class AiHandler(Func<int, HttpResponseMessage> answer) : HttpMessageHandler
    {
        /// <summary>
        /// Kept in arrival order, so Calls[n] is the request the script saw as call n + 1.
        /// </summary>
        public List<(HttpRequestMessage Request, JsonNode Body)> Calls { get; } = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Recording comes before answer(...), so Calls.Count is 1 on the first request and a
            // failing call still appears in the list; the body must be JSON, or JsonNode.Parse
            // throws here.
            Calls.Add((request, JsonNode.Parse(await request.Content!.ReadAsStringAsync(cancellationToken))));
            return answer(Calls.Count);
        }
    }

    /// <summary>
    /// Wraps any anonymous object as JSON content with the given status, 200 by default.
    /// </summary>
    private static HttpResponseMessage Reply(object body, HttpStatusCode status = HttpStatusCode.OK) => new(status) { Content = JsonContent.Create(body) };

    /// <summary>
    /// Builds a chat-completions style body with one assistant choice and a usage block; the
    /// default 1000 input and 200 output tokens are the figures the cost assertions rely on.
    /// </summary>
    private static HttpResponseMessage OpenAi(string text, int tokensIn = 1000, int tokensOut = 200) => Reply(new
    {
        choices = new[] { new { message = new { role = "assistant", content = text }, finish_reason = "stop" } },
        usage = new { prompt_tokens = tokensIn, completion_tokens = tokensOut }
    });

    /// <summary>
    /// A store whose AI calls reach the handler, set to Mixed, OpenAI-compatible (gpt-4o: $2.50 / $10 per
    /// million tokens), with a saved key. The service's failure streak and notice cooldown are static,
    /// so they are cleared first: other tests in this process may have left them set.
    /// </summary>
    private static async Task<StoreFactory> AiStoreAsync(AiHandler handler, Action<SalesChatbotSettings> change = null)
    {
        // Both static fields are cast to the non-generic IDictionary, so the test does not depend
        // on their key or value types; if a field is renamed, GetField returns null and this line
        // throws a NullReferenceException.
        foreach (var name in new[] { "_failureStreaks", "_lastAdminNotices" })
            ((IDictionary)typeof(ChatbotAiService).GetField(name, BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!).Clear();

        // The lambda returns the same handler instance each time, so every AI request made in the
        // test lands in one Calls list.
        var store = new StoreFactory { TestServices = services => services.AddHttpClient("sales-chatbot-ai").ConfigurePrimaryHttpMessageHandler(() => handler) };
        // The key "sk-saved" is encrypted before change runs, and change runs after the defaults
        // below, so a test can override any of them.
        await SetAsync(store, settings =>
        {
            settings.Enabled = true;
            settings.OperationMode = 1;
            settings.AiProvider = 1;
            settings.AiModelId = "gpt-4o";
            settings.AiBaseUrl = " http://ai.test/v1/ ";
            change?.Invoke(settings);
        }, "sk-saved");
        return store;
    }

    /// <summary>
    /// Loads the settings in a fresh scope, stores an encrypted key when one is given, then applies
    /// change and saves; it returns a dummy 0 only because WithScopeAsync returns a value.
    /// </summary>
    private static Task<int> SetAsync(StoreFactory store, Action<SalesChatbotSettings> change, string apiKey = null) => store.WithScopeAsync(async services =>
    {
        var settingService = services.GetRequiredService<ISettingService>();
        var settings = await settingService.LoadSettingAsync<SalesChatbotSettings>();
        if (apiKey != null)
            settings.AiApiKeyEncrypted = services.GetRequiredService<IEncryptionService>().EncryptText(apiKey);
        change(settings);
        await settingService.SaveSettingAsync(settings);
        return 0;
    });

    /// <summary>
    /// Calls the engine service directly instead of going over HTTP, so the result exposes
    /// AiAttemptOutcome and Source for the assertions.
    /// </summary>
    private static Task<ChatbotEngineResult> AskAsync(StoreFactory store) =>
        store.WithScopeAsync(services => services.GetRequiredService<IChatbotEngineService>().EvaluateAsync(Question, 1, 1));

    /// <summary>
    /// Fails the test on any status other than 200 before parsing, so a parse error always means a
    /// malformed body and never an error page.
    /// </summary>
    private static async Task<JsonNode> PostAsync(HttpClient client, string url, params (string, string)[] fields)
    {
        var response = await client.PostAsync(url, StoreFactory.Form(fields));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JsonNode.Parse(await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Storefront_turn_the_rules_cannot_answer_is_answered_by_the_ai_and_metered()
    {
        // Call 1 answers the first turn, and every later call gets the second text.
        var handler = new AiHandler(call => OpenAi(call == 1 ? "We engrave initials for free." : "Up to three letters."));
        using var store = await AiStoreAsync(handler);
        var (client, _) = await store.ClientWithTokenAsync();

        var first = await PostAsync(client, "/saleschatbot/message", ("text", Question));
        Assert.Equal("We engrave initials for free.", (string)first["reply"]["text"]);
        // Sending back the conversation GUID continues the same conversation, which is why the
        // second provider request carries the earlier turns as history.
        var second = await PostAsync(client, "/saleschatbot/message", ("conversationGuid", (string)first["conversationGuid"]), ("text", "How many letters fit?"));
        Assert.Equal("Up to three letters.", (string)second["reply"]["text"]);

        // The request as an OpenAI-compatible server gets it: bearer key, model, limits, system text first, history.
        var (request, body) = handler.Calls[1];
        // Calls[1] is the second turn's request; the URL is the trimmed base URL plus
        // chat/completions.
        Assert.Equal("http://ai.test/v1/chat/completions", request.RequestUri!.ToString());
        Assert.Equal("Bearer sk-saved", request.Headers.Authorization!.ToString());
        // AiStoreAsync sets neither 400 nor 0.2, so these are the values used when a test leaves
        // them unset.
        Assert.Equal(("gpt-4o", 400, 0.2m), ((string)body["model"], (int)body["max_tokens"], (decimal)body["temperature"]));
        var messages = body["messages"]!.AsArray();
        // For the second turn the system text comes first, then the first question, its answer and
        // the new question: four messages.
        Assert.Equal(["system", "user", "assistant", "user"], messages.Select(message => (string)message["role"]));
        Assert.Contains("=== STORE ===\nName: Example Store", (string)messages[0]["content"]);
        Assert.Equal([Question, "We engrave initials for free.", "How many letters fit?"], messages.Skip(1).Select(message => (string)message["content"]));

        // Two calls of 1000 + 200 tokens at $2.50 / $10 per million: 4500 micro-USD each.
        var counters = store.Table<ChatbotUsageCounter>().ToList();
        // The daily row is found by its 10-character period key and the monthly row by its
        // 7-character key; both count the two AI replies.
        Assert.Equal(2, counters.Single(counter => counter.PeriodKey.Length == 10).AiMessages);
        var month = counters.Single(counter => counter.PeriodKey.Length == 7);
        // Each total is the sum of the two calls: 2 × 1000 = 2000 tokens in, 2 × 200 = 400 out, 2
        // × 4500 = 9000 micro-USD.
        Assert.Equal((2, 2000L, 400L, 9000L), (month.AiMessages, month.AiTokensIn, month.AiTokensOut, month.EstimatedCostMicros));
        var answers = store.Table<ChatbotMessage>().Where(message => message.SourceId == (int)ChatbotMessageSource.Ai).ToList();
        Assert.All(answers, message => Assert.Equal((1000, 200), (message.TokensIn, message.TokensOut)));
        // The count is checked separately because Assert.All also passes on an empty list.
        Assert.Equal(2, answers.Count);
    }

    [Fact]
    public async Task Daily_and_spend_caps_stop_the_ai_the_rules_answer_and_the_spend_notice_is_queued_once()
    {
        var handler = new AiHandler(_ => OpenAi("AI answer."));
        // A daily cap of one AI message and a $100 monthly spend cap.
        using var store = await AiStoreAsync(handler, settings => (settings.DailyAiMessageCap, settings.MonthlySpendCapUsd) = (1, 100m));
        await store.WithScopeAsync(async services =>
        {
            // Records one AI use costing 5,000,000 micro-USD ($5) before any turn; that alone
            // fills the daily cap of 1 and sets the month's spend.
            await services.GetRequiredService<IChatbotUsageService>().RecordAiUsageAsync(1, 10, 10, 5_000_000);
            return 0;
        });

        var daily = await AskAsync(store);
        // The spend is far below $100 here, so only the daily cap can stop the AI, and the rules
        // then give the no-match reply.
        Assert.Equal((ChatbotAiOutcome.DailyCapReached, ChatbotMessageSource.Fallback, NoMatch), (daily.AiAttemptOutcome, daily.Source, daily.Text));

        // $5 spent: a $5 cap is reached (twice, one notice), a cap a cent higher is not.
        await SetAsync(store, settings => (settings.DailyAiMessageCap, settings.MonthlySpendCapUsd) = (0, 5m));
        for (var turn = 0; turn < 2; turn++)
        {
            var capped = await AskAsync(store);
            Assert.Equal((ChatbotAiOutcome.SpendCapReached, ChatbotMessageSource.Fallback, NoMatch), (capped.AiAttemptOutcome, capped.Source, capped.Text));
        }

        // No request reached the handler, so the caps are checked before any provider call.
        Assert.Empty(handler.Calls);
        var notice = Assert.Single(store.Table<QueuedEmail>().ToList());
        Assert.Equal(("store@example.test", "[Example Store] Sales Chatbot: monthly AI spend cap reached"), (notice.To, notice.Subject));

        // A cap of $5.01 is one cent above the $5 spent, so the next turn calls the provider.
        await SetAsync(store, settings => settings.MonthlySpendCapUsd = 5.01m);
        var answered = await AskAsync(store);
        Assert.Equal((ChatbotMessageSource.Ai, "AI answer."), (answered.Source, answered.Text));
    }

    [Fact]
    public async Task Three_failures_in_a_row_queue_one_ai_down_notice_per_cooldown()
    {
        // Captured by the handler's lambda; TurnAsync sets it before each turn to choose between a
        // throw and a reply.
        var down = true;
        var handler = new AiHandler(_ => down ? throw new HttpRequestException("Connection refused") : OpenAi("Back."));
        // The padded address is expected trimmed in the queued notice checked at the end.
        using var store = await AiStoreAsync(handler, settings => settings.AdminNotificationEmail = " owner@example.test ");

        // Sets the handler's state, asks once, and checks both the outcome and the running total
        // of queued emails.
        async Task TurnAsync(bool fails, int noticesAfter)
        {
            down = fails;
            var result = await AskAsync(store);
            Assert.Equal(fails ? (ChatbotAiOutcome.ProviderError, ChatbotMessageSource.Fallback) : (ChatbotAiOutcome.Success, ChatbotMessageSource.Ai), (result.AiAttemptOutcome, result.Source));
            Assert.Equal(noticesAfter, store.Table<QueuedEmail>().Count());
        }

        // A success between failures restarts the count; the fourth failure in a row is inside the cooldown.
        foreach (var (fails, notices) in new[] { (true, 0), (true, 0), (false, 0), (true, 0), (true, 0), (true, 1), (true, 1) })
            await TurnAsync(fails, notices);

        // In the sequence fail, fail, succeed, fail, fail, fail, fail, the success resets the
        // streak, so three failures in a row happen only on the sixth turn; that turn queues the
        // single notice.
        var notice = store.Table<QueuedEmail>().Single();
        Assert.Equal(("owner@example.test", "[Example Store] Sales Chatbot: AI provider not responding"), (notice.To, notice.Subject));
        // Only the one successful turn is counted as an AI message; failed calls add nothing to
        // the monthly counter.
        Assert.Equal(1, store.Table<ChatbotUsageCounter>().Single(counter => counter.PeriodKey.Length == 7).AiMessages);
    }

    [Fact]
    public async Task Anthropic_provider_sends_the_messages_request_and_reads_text_and_usage()
    {
        // Call 1 is a full reply with a tool_use block between two text blocks. Call 2 returns 200
        // with empty content for the typed-key connection test. Call 3 and later get a 401.
        var handler = new AiHandler(call => call switch
        {
            1 => Reply(new
            {
                content = new object[] { new { type = "text", text = " Mugs are " }, new { type = "tool_use", id = "t1" }, new { type = "text", text = "$9.90. " } },
                stop_reason = "end_turn",
                usage = new { input_tokens = 42, output_tokens = 7 }
            }),
            2 => Reply(new { content = Array.Empty<object>(), stop_reason = "end_turn", usage = new { input_tokens = 5, output_tokens = 0 } }),
            _ => Reply(new { error = new { message = "invalid x-api-key" } }, HttpStatusCode.Unauthorized)
        });
        using var store = await AiStoreAsync(handler);

        // Resolves the concrete provider and calls it directly, so the model, key, temperature and
        // token limit come from the request and not from the saved settings.
        var result = await store.WithScopeAsync(services => services.GetRequiredService<AnthropicChatProvider>().CompleteAsync(new ChatAiRequest
        {
            SystemPrompt = "Be brief.",
            ContextBlocks = ["=== STORE ===\nName: Example Store", " ", " === CATALOG ===\n- Coffee Mug "],
            History = [("user", "Hi"), ("assistant", "Hello!"), ("user", "Mug price?")],
            ModelId = "claude-haiku-4-5",
            ApiKey = "ak-typed",
            Temperature = 0.3m,
            MaxOutputTokens = 300
        }, CancellationToken.None));
        // Only the text blocks contribute and the tool_use block is skipped: " Mugs are " and
        // "$9.90. " become "Mugs are $9.90." with the outer spaces removed.
        Assert.Equal(("Mugs are $9.90.", "end_turn", 42, 7), (result.Text, result.FinishReason, result.TokensIn, result.TokensOut));

        var (request, body) = handler.Calls[0];
        Assert.Equal("https://api.anthropic.com/v1/messages", request.RequestUri!.ToString());
        // The key goes in the x-api-key header instead of a bearer header, together with a fixed
        // anthropic-version value.
        Assert.Equal(("ak-typed", "2023-06-01"), (request.Headers.GetValues("x-api-key").Single(), request.Headers.GetValues("anthropic-version").Single()));
        // The system prompt and the context blocks are joined with two platform newlines, while
        // each block keeps its own "\n".
        var gap = Environment.NewLine + Environment.NewLine;
        Assert.Equal("Be brief." + gap + "=== STORE ===\nName: Example Store" + gap + "=== CATALOG ===\n- Coffee Mug", (string)body["system"]);
        Assert.Equal(("claude-haiku-4-5", 300, 0.3m), ((string)body["model"], (int)body["max_tokens"], (decimal)body["temperature"]));
        // The system text is sent in its own field, so the messages list holds only the three
        // history turns with plain string content.
        Assert.Equal(["user:Hi", "assistant:Hello!", "user:Mug price?"], body["messages"]!.AsArray().Select(turn => $"{turn["role"]}:{turn["content"]}"));

        // An empty reply still proves the key and model reach the vendor; a 401 does not. A blank key uses the saved one.
        Task<bool> TestAsync(string key) => store.WithScopeAsync(services => services.GetRequiredService<IChatbotAiService>().TestConnectionAsync(0, 0, "claude-haiku-4-5", key, null));
        // Call 2 returns an empty reply with status 200, which still counts as a working
        // connection.
        Assert.True(await TestAsync("ak-typed"));
        // A whitespace-only key falls back to the saved key, and call 3 answers 401, so the test
        // fails.
        Assert.False(await TestAsync(" "));
        Assert.Equal("sk-saved", handler.Calls[2].Request.Headers.GetValues("x-api-key").Single());
    }

    [Fact]
    public async Task Admin_connection_test_saves_its_time_only_on_success_and_the_ai_preview_reports_tokens_and_cost()
    {
        // The first call gets a 502; every later call gets a normal reply.
        var handler = new AiHandler(call => call == 1 ? Reply(new { error = new { message = "down" } }, HttpStatusCode.BadGateway) : OpenAi("OK"));
        using var store = await AiStoreAsync(handler);
        var (client, _) = await store.ClientWithTokenAsync();
        // The form carries a typed key and model that differ from the saved "sk-saved" and gpt-4o.
        var form = new[] { ("AiProvider", "1"), ("AiModelId", "gpt-4o-mini"), ("AiApiKey", "sk-typed"), ("AiBaseUrl", "http://ai.test/v1") };
        // Reloads the settings in a fresh scope each time, so it reads what was persisted and not
        // a cached object.
        async Task<string> SavedTimeAsync() => (await store.WithScopeAsync(services => services.GetRequiredService<ISettingService>().LoadSettingAsync<SalesChatbotSettings>())).AiConnectionOkUtc;

        var failed = await PostAsync(client, "/Admin/SalesChatbotConfiguration/TestAiConnection", form);
        Assert.False((bool)failed["ok"]);
        // A failed test leaves AiConnectionOkUtc as an empty string.
        Assert.Equal(string.Empty, await SavedTimeAsync());

        var passed = await PostAsync(client, "/Admin/SalesChatbotConfiguration/TestAiConnection", form);
        Assert.Equal((true, "Connection successful."), ((bool)passed["ok"], (string)passed["message"]));
        // A successful test stores a time that parses back to within one minute of now.
        Assert.True(DateTime.UtcNow - DateTime.Parse(await SavedTimeAsync()).ToUniversalTime() < TimeSpan.FromMinutes(1));
        // The successful test sent the typed key and model, not the saved ones.
        Assert.Equal(("Bearer sk-typed", "gpt-4o-mini"), (handler.Calls[1].Request.Headers.Authorization!.ToString(), (string)handler.Calls[1].Body["model"]));

        var preview = await PostAsync(client, "/Admin/ChatbotKnowledge/TestAi", ("text", Question));
        // 0.0045 USD is the 4500 micro-USD of one call with 1000 input and 200 output tokens at
        // the saved model's prices.
        Assert.Equal((true, "OK", 1000, 200, 0.0045m),
            ((bool)preview["success"], (string)preview["text"], (int)preview["tokensIn"], (int)preview["tokensOut"], (decimal)preview["estimatedCostUsd"]));

        // With OperationMode 0 the preview fails without calling the provider, so the total stays
        // at three calls: the failed test, the passed test and the first preview.
        await SetAsync(store, settings => settings.OperationMode = 0);
        var off = await PostAsync(client, "/Admin/ChatbotKnowledge/TestAi", ("text", Question));
        Assert.False((bool)off["success"]);
        Assert.Equal(3, handler.Calls.Count);
    }
}
