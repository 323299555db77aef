/*
 * Backs the admin chatbot tester. Index builds a page model with the bot name, the operation-mode
 * choices and, for each language of the current store, the greeting and quick replies serialized
 * to JSON. Message runs one test message through the chatbot engine and returns the reply with
 * diagnostics such as score, matched entry, token counts, cost and elapsed time. Prior turns
 * arrive from the browser as a JSON string and are bounded by ParseHistory before reaching the
 * engine. Any exception in Message is turned into an ok=false JSON result carrying a localized
 * error.
 */
#nullable enable
using System.Diagnostics;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Plugin.Misc.SalesChatbot.Areas.Admin.Models.Test;
using Nop.Plugin.Misc.SalesChatbot.Domain;
using Nop.Plugin.Misc.SalesChatbot.Services;
using Nop.Plugin.Misc.SalesChatbot.Services.Ai;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace Nop.Plugin.Misc.SalesChatbot.Controllers.Admin;

[Area(AreaNames.ADMIN)]
[AuthorizeAdmin]
[AutoValidateAntiforgeryToken]
public class SalesChatbotTestController : BasePluginController
{
    #region Nested

    /// <summary>
    /// Deserialization shape for one history turn. Both members are nullable because either
    /// property may be absent from the posted JSON.
    /// </summary>
    private sealed class TestHistoryTurn
    {
        public string? Role { get; set; }
        public string? Text { get; set; }
    }

    #endregion

    #region Constants

    /// <summary>
    /// History bounds: at most 20 turns, 1000 characters per turn, and 100000 characters of raw
    /// JSON, beyond which the history is ignored. Message also uses 1000 as its length limit when
    /// the setting is not positive.
    /// </summary>
    private const int MAX_HISTORY_TURNS = 20;
    private const int MAX_HISTORY_TURN_LENGTH = 1000;
    private const int MAX_HISTORY_JSON_LENGTH = 100000;

    #endregion

    #region Fields

    private readonly IChatbotEngineService _engineService;
    private readonly ILanguageService _languageService;
    private readonly ILocalizationService _localizationService;
    private readonly ISettingService _settingService;
    private readonly IStoreContext _storeContext;
    private readonly IWorkContext _workContext;

    #endregion

    #region Ctor

    public SalesChatbotTestController(
        IChatbotEngineService engineService,
        ILanguageService languageService,
        ILocalizationService localizationService,
        ISettingService settingService,
        IStoreContext storeContext,
        IWorkContext workContext)
    {
        _engineService = engineService;
        _languageService = languageService;
        _localizationService = localizationService;
        _settingService = settingService;
        _storeContext = storeContext;
        _workContext = workContext;
    }

    #endregion

    #region Helpers

    private async Task<string> ResourceAsync(string shortKey)
    {
        // Prepends the plugin resource prefix and reads the resource in the admin working
        // language.
        return await _localizationService.GetResourceAsync($"Plugins.Misc.SalesChatbot.{shortKey}");
    }

    /// <summary>
    /// Widget resources are looked up for the given language rather than the admin working language.
    /// </summary>
    private async Task<string> WidgetResourceAsync(string shortKey, int languageId)
    {
        return await _localizationService.GetResourceAsync(
            $"Plugins.Misc.SalesChatbot.Widget.{shortKey}",
            languageId,
            logIfNotFound: true,
            defaultValue: string.Empty,
            returnEmptyIfNotFound: false);
    }

    private async Task<string?> ResolveGreetingAsync(SalesChatbotSettings settings, int languageId)
    {
        return string.IsNullOrWhiteSpace(settings.GreetingMessage)
            ? await WidgetResourceAsync("GreetingDefault", languageId)
            : settings.GreetingMessage;
    }

    private async Task<string[]> ResolveQuickRepliesAsync(SalesChatbotSettings settings, int languageId)
    {
        var quickReplies = string.IsNullOrWhiteSpace(settings.QuickReplies)
            ? await WidgetResourceAsync("QuickRepliesDefault", languageId)
            : settings.QuickReplies;

        // Lines are split on CR or LF, trimmed and stripped of blanks, then each is cut to 30
        // characters and at most 6 are kept. For example, 'Shipping\r\n\r\n  Returns  ' yields
        // ['Shipping', 'Returns'].
        return quickReplies
            .Split(['\r', '\n'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Where(reply => reply.Length > 0)
            .Select(reply => reply.Length > 30 ? reply[..30] : reply)
            .Take(6)
            .ToArray();
    }

    /// <summary>
    /// Parses the prior-turns JSON sent by the tester page's in-browser conversation.
    /// Turns are trimmed to the LAST <see cref="MAX_HISTORY_TURNS"/>.
    /// </summary>
    private static IList<(string Role, string Text)> ParseHistory(string? historyJson)
    {
        var history = new List<(string Role, string Text)>();
        // Blank or oversized input gives an empty history instead of an error, so the test still
        // runs without context.
        if (string.IsNullOrWhiteSpace(historyJson) || historyJson.Length > MAX_HISTORY_JSON_LENGTH)
            return history;

        List<TestHistoryTurn>? turns;
        try
        {
            turns = JsonSerializer.Deserialize<List<TestHistoryTurn>>(historyJson,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch
        {
            // Malformed JSON is handled the same way and also yields an empty history.
            return history;
        }

        // Blank turns are removed before TakeLast, so the 20 kept are the last 20 non-blank turns;
        // with 25 valid turns, turns 6 to 25 remain in order.
        foreach (var turn in (turns ?? []).Where(turn => !string.IsNullOrWhiteSpace(turn.Text)).TakeLast(MAX_HISTORY_TURNS))
        {
            var turnText = turn.Text!.Trim();
            if (turnText.Length > MAX_HISTORY_TURN_LENGTH)
                turnText = turnText[..MAX_HISTORY_TURN_LENGTH];

            // Only a role of exactly "user" stays user, because the comparison is case-sensitive.
            // Anything else, including null or "User", becomes assistant.
            history.Add((turn.Role == "user" ? "user" : "assistant", turnText));
        }

        return history;
    }

    #endregion

    #region Methods

    [CheckPermission("Misc.SalesChatbot.Manage")]
    public async Task<IActionResult> Index()
    {
        var store = await _storeContext.GetCurrentStoreAsync();
        var settings = await _settingService.LoadSettingAsync<SalesChatbotSettings>(store.Id);
        var workingLanguage = await _workContext.GetWorkingLanguageAsync();

        // The stored mode is clamped so that modeKeys[configuredMode] stays in bounds; a stored 5
        // shows as AiFirst.
        var configuredMode = Math.Clamp(settings.OperationMode, 0, 2);
        var modeKeys = new[] { "RulesOnly", "Mixed", "AiFirst" };

        var model = new ChatbotTestModel
        {
            Enabled = settings.Enabled,
            BotName = string.IsNullOrWhiteSpace(settings.BotName)
                ? await WidgetResourceAsync("BotNameDefault", workingLanguage.Id)
                : settings.BotName,
            ConfiguredMode = configuredMode,
            LeadCaptureEnabled = settings.LeadCaptureEnabled,
            DefaultLanguageId = workingLanguage.Id
        };

        var configuredModeText = await ResourceAsync("Option.OperationMode." + modeKeys[configuredMode]);
        // The first option has an empty value, which binds to a null modeOverride in Message, so
        // no override is sent. The loop below adds options 0, 1 and 2 in modeKeys order, which
        // Message casts to ChatbotOperationMode.
        model.AvailableModes.Add(new SelectListItem(
            string.Format(await ResourceAsync("Test.Mode.Configured"), configuredModeText), string.Empty));

        for (var mode = 0; mode < modeKeys.Length; mode++)
        {
            model.AvailableModes.Add(new SelectListItem(
                await ResourceAsync("Option.OperationMode." + modeKeys[mode]),
                mode.ToString()));
        }

        var languageData = new List<object>();
        // Only languages mapped to the current store are listed, and each entry resolves its
        // greeting and quick replies in its own language.
        foreach (var language in await _languageService.GetAllLanguagesAsync(storeId: store.Id))
        {
            model.AvailableLanguages.Add(new SelectListItem(language.Name, language.Id.ToString()));

            languageData.Add(new
            {
                id = language.Id,
                greeting = await ResolveGreetingAsync(settings, language.Id),
                quickReplies = await ResolveQuickRepliesAsync(settings, language.Id)
            });
        }

        // JavaScriptEncoder.Default escapes HTML-sensitive characters such as < and & as well as
        // non-ASCII text in the serialized JSON.
        model.LanguagesJson = JsonSerializer.Serialize(languageData,
            new JsonSerializerOptions { Encoder = JavaScriptEncoder.Default });

        return View(SalesChatbotDefaults.AdminView("SalesChatbotTest", "Index"), model);
    }

    [CheckPermission("Misc.SalesChatbot.Manage")]
    [HttpPost]
    public async Task<IActionResult> Message(string? text, string? historyJson, int? modeOverride, int languageId)
    {
        try
        {
            var store = await _storeContext.GetCurrentStoreAsync();
            var settings = await _settingService.LoadSettingAsync<SalesChatbotSettings>(store.Id);

            var language = await _languageService.GetLanguageByIdAsync(languageId);
            // An unknown id returns null and an unpublished language fails the pattern; in both
            // cases the admin working language is used instead.
            if (language is not { Published: true })
                language = await _workContext.GetWorkingLanguageAsync();

            text = (text ?? string.Empty).Trim();
            // Trimming happens before truncation, so with the setting at 0 a 1500-character
            // message is cut to 1000.
            var maxLength = settings.MaxMessageLength > 0 ? settings.MaxMessageLength : MAX_HISTORY_TURN_LENGTH;
            if (text.Length > maxLength)
                text = text[..maxLength];

            var history = ParseHistory(historyJson);

            // Only 0, 1 or 2 become an override; null, negative values or values of 3 and above
            // leave it null.
            var operationModeOverride = modeOverride is >= 0 and <= 2 ? (ChatbotOperationMode)modeOverride.Value : (ChatbotOperationMode?)null;

            // The stopwatch brackets only the engine call, so elapsedMs excludes resource lookups
            // and building the JSON.
            var stopwatch = Stopwatch.StartNew();
            var result = await _engineService.EvaluateAsync(text, store.Id, language.Id, history, operationModeOverride);
            stopwatch.Stop();

            string? aiSkippedText = null;
            // The skip note appears only when an AI outcome is present and is not Success. The
            // outcome's name selects the resource key.
            if (result.AiAttemptOutcome is { } aiOutcome and not ChatbotAiOutcome.Success)
            {
                aiSkippedText = string.Format(
                    await ResourceAsync("Test.Diag.AiSkipped"),
                    await ResourceAsync($"Knowledge.Tester.Ai.{aiOutcome}"));
            }

            // Scores are scaled to whole percents, so 0.873 becomes 87. Cost micros become dollars
            // rounded to four places, so 12345 becomes 0.0123. entryUrl links to the knowledge
            // editor only when the matched id is above 0. Diagnostic labels are localized by enum
            // name.
            return Json(new
            {
                ok = true,
                reply = new
                {
                    answerHtml = result.AnswerHtml,
                    answerText = result.Text,
                    buttons = result.Buttons.Select(button => new { label = button.Label, action = button.Action, value = button.Value }),
                    options = result.Options.Select(option => new { question = option.Question }),
                    products = result.Products.Select(product => new { name = product.Name, price = product.PriceText, image = product.ImageUrl, url = product.Url }),
                    offerLead = result.OfferLead
                },
                diagnostics = new
                {
                    mode = await ResourceAsync($"Option.OperationMode.{result.ModeUsed}"),
                    band = await ResourceAsync($"Knowledge.Tester.Band.{result.Band}"),
                    source = await ResourceAsync($"Conversation.Source.{result.Source}"),
                    score = Math.Round(result.Score * 100),
                    entryId = result.MatchedEntryId,
                    question = result.MatchedQuestion,
                    entryUrl = result.MatchedEntryId > 0 ? Url.Action("Edit", "ChatbotKnowledge", new { id = result.MatchedEntryId }) : null,
                    candidates = result.Candidates.Select(candidate => new { question = candidate.Question, score = Math.Round(candidate.Score * 100) }),
                    tokensIn = result.TokensIn,
                    tokensOut = result.TokensOut,
                    estimatedCostUsd = result.EstimatedCostMicros > 0 ? Math.Round(result.EstimatedCostMicros / 1_000_000m, 4) : 0m,
                    elapsedMs = stopwatch.ElapsedMilliseconds,
                    aiSkippedText
                }
            });
        }
        catch
        {
            // Any exception thrown in the try block, including from resource lookups, ends here as
            // ok=false with a localized message.
            return Json(new { ok = false, error = await ResourceAsync("Knowledge.Tester.Error") });
        }
    }

    #endregion
}
