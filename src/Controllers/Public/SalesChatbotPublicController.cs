/*
 * Serves the storefront chat widget through three antiforgery-checked POST actions. Init returns
 * the greeting, quick replies, lock state and any earlier messages. Message stores the visitor's
 * text, asks the engine for an answer and stores that answer too. Lead validates a contact form
 * and saves it. Each action loads the current store's settings and answers NotFound when the
 * chatbot is off. Each then finds the conversation through ResolveConversationAsync, which checks
 * the guid, the store, the session timeout and the owning customer. Only Message creates a new
 * conversation, and only when none is found and new starts are not locked.
 */
using System.Text;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Plugin.Misc.SalesChatbot.Domain;
using Nop.Plugin.Misc.SalesChatbot.Licensing;
using Nop.Plugin.Misc.SalesChatbot.Services;
using Nop.Plugin.Misc.SalesChatbot.Services.Ai;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Web.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace Nop.Plugin.Misc.SalesChatbot.Controllers.Public;

/// <summary>
/// Applies to every action below, so each POST must carry a valid antiforgery token.
/// </summary>
[AutoValidateAntiforgeryToken]
public class SalesChatbotPublicController : BasePublicController
{
    private readonly IChatbotConversationService _conversationService;
    private readonly IChatbotEngineService _engineService;
    private readonly IChatbotLeadService _leadService;
    private readonly ICustomerService _customerService;
    private readonly ILocalizationService _localizationService;
    private readonly ILogger _logger;
    private readonly ISalesChatbotLicenseService _licenseService;
    private readonly ISettingService _settingService;
    private readonly IStoreContext _storeContext;
    private readonly IWebHelper _webHelper;
    private readonly IWorkContext _workContext;

    public SalesChatbotPublicController(
        IChatbotConversationService conversationService,
        IChatbotEngineService engineService,
        IChatbotLeadService leadService,
        ICustomerService customerService,
        ILocalizationService localizationService,
        ILogger logger,
        ISalesChatbotLicenseService licenseService,
        ISettingService settingService,
        IStoreContext storeContext,
        IWebHelper webHelper,
        IWorkContext workContext)
    {
        _conversationService = conversationService;
        _engineService = engineService;
        _leadService = leadService;
        _customerService = customerService;
        _localizationService = localizationService;
        _logger = logger;
        _licenseService = licenseService;
        _settingService = settingService;
        _storeContext = storeContext;
        _webHelper = webHelper;
        _workContext = workContext;
    }

    /// <summary>
    /// Builds the full key from a short one, so "TooLong" is looked up as
    /// Plugins.Misc.SalesChatbot.Widget.TooLong in the given language, with an empty string as the
    /// default value.
    /// </summary>
    private async Task<string> WidgetResourceAsync(string shortKey, int languageId)
        => await _localizationService.GetResourceAsync($"Plugins.Misc.SalesChatbot.Widget.{shortKey}", languageId, true, string.Empty);

    /// <summary>
    /// A configured value of zero or less falls back to the plugin default, so a blank setting
    /// never makes every conversation expire at once.
    /// </summary>
    private static int EffectiveSessionTimeoutMinutes(SalesChatbotSettings settings)
        => settings.ConversationSessionTimeoutMinutes > 0 ? settings.ConversationSessionTimeoutMinutes : SalesChatbotDefaults.ConversationSessionTimeoutMinutes;

    /// <summary>
    /// Resolves the storefront conversation for a browser session, enforcing the store and
    /// time-based ownership checks. <paramref name="invalidSession"/> signals a session edge case
    /// (customer mismatch) that the caller maps to a not-found response.
    /// </summary>
    private async Task<(ChatbotConversation Conversation, bool InvalidSession)> ResolveConversationAsync(
        string? conversationGuid, int storeId, int sessionTimeoutMinutes)
    {
        // A null or unparsable guid yields no conversation without flagging the session, so
        // callers treat the request as a fresh start.
        if (!Guid.TryParse(conversationGuid, out var guid))
            return (null!, false);

        var conversation = await _conversationService.GetByGuidAsync(guid);
        // A conversation from another store is handled exactly like an unknown guid.
        if (conversation is null || conversation.StoreId != storeId)
            return (null!, false);

        // An expired or older conversation is not reusable: the caller starts a fresh one
        // (and re-checks the trial lock) instead of reusing a stale id.
        if (DateTime.UtcNow - conversation.LastMessageOnUtc > TimeSpan.FromMinutes(sessionTimeoutMinutes))
            return (null!, false);

        // Conversation id alone must never expose another customer's history or chat on its behalf.
        if (conversation.CustomerId > 0)
        {
            // Conversations stored with CustomerId 0 skip this check, so for them the guid alone
            // is enough to reach them.
            var currentCustomer = await _workContext.GetCurrentCustomerAsync();
            if (currentCustomer.Id != conversation.CustomerId)
                return (null!, true);
        }

        // Reached only when the store, timeout and ownership checks all pass. With a 30-minute
        // timeout, a conversation whose last message is 31 minutes old returned null above.
        return (conversation, false);
    }

    private async Task<string[]> ResolveQuickRepliesAsync(SalesChatbotSettings settings, int languageId)
    {
        // A blank admin setting falls back to the localized default list.
        var raw = !string.IsNullOrWhiteSpace(settings.QuickReplies)
            ? settings.QuickReplies!
            : await WidgetResourceAsync("QuickRepliesDefault", languageId);

        // Splitting on both CR and LF handles either line-ending style. At most six replies are
        // kept, each cut to 30 characters, so a 45-character line is sent as its first 30.
        return raw.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(reply => reply.Length > 0)
            .Select(reply => reply.Length > 30 ? reply[..30] : reply)
            .Take(6)
            .ToArray();
    }

    /// <summary>
    /// Produces the lower-case JSON shape the widget reads. answer carries rule HTML and text
    /// carries plain AI text, and buttons, options and products are flattened to small objects.
    /// </summary>
    private static object ToReplyPayload(ChatbotEngineResult result)
        => new
        {
            answer = result.AnswerHtml,
            text = result.Text,
            buttons = result.Buttons.Select(button => new { label = button.Label, action = button.Action, value = button.Value }),
            options = result.Options.Select(option => new { question = option.Question }),
            products = result.Products.Select(product => new { name = product.Name, price = product.PriceText, image = product.ImageUrl, url = product.Url }),
            offerLead = result.OfferLead
        };

    /// <summary>
    /// Rebuilds the text-only history sent back with each AI turn so the model keeps the
    /// conversational context (who said what). Rule-based answers are stripped to plain text.
    /// </summary>
    private async Task<IList<(string Role, string Text)>> BuildHistoryAsync(int conversationId)
    {
        // Message calls this before it stores the new user turn, so the current text is not part
        // of the returned list.
        var history = new List<(string Role, string Text)>();

        foreach (var message in await _conversationService.GetMessagesAsync(conversationId))
        {
            // Rule answers are stored as HTML, which is why their tags are removed before they are
            // sent as model context.
            var text = message.Source == ChatbotMessageSource.Rule
                ? ChatbotAiPrompt.StripTags(message.Text)
                : message.Text;

            // Entries that are empty after stripping are dropped. Every source other than User,
            // including the System thank-you added by Lead, is labelled assistant.
            if (!string.IsNullOrWhiteSpace(text))
                history.Add((message.Source == ChatbotMessageSource.User ? "user" : "assistant", text));
        }

        return history;
    }

    /// <summary>
    /// Cuts first and trims afterwards, so the result can be shorter than max. For example, "  Ann
    /// " with max 3 becomes "  A" and then "A".
    /// </summary>
    private static string Truncate(string value, int max)
        => string.IsNullOrEmpty(value) ? string.Empty : (value.Length > max ? value[..max] : value).Trim();

    /// <summary>
    /// Drops every char.IsControl character, including tab and CR. With keepNewLines only LF
    /// survives, so "a\r\nb" becomes "a\nb".
    /// </summary>
    private static string StripControl(string value, bool keepNewLines = false)
    {
        if (string.IsNullOrEmpty(value))
            return string.Empty;

        var builder = new StringBuilder(value.Length);
        foreach (var ch in value)
        {
            if (ch == '\n' && keepNewLines)
            {
                builder.Append(ch);
                continue;
            }

            if (!char.IsControl(ch))
                builder.Append(ch);
        }

        return builder.ToString();
    }

    private static bool ContainsUrl(string value)
        => value.Contains("http://", StringComparison.OrdinalIgnoreCase)
           || value.Contains("https://", StringComparison.OrdinalIgnoreCase)
           || value.Contains("www.", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Input longer than 255 characters is rejected before parsing. MailAddress throws on malformed
    /// input, which the catch turns into false.
    /// </summary>
    private static bool IsValidEmail(string email)
    {
        if (string.IsNullOrWhiteSpace(email) || email.Length > 255)
            return false;

        try
        {
            var address = new System.Net.Mail.MailAddress(email);
            return string.Equals(address.Address, email, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    [HttpPost]
    [CheckLanguageSeoCode(true)]
    [EnableRateLimiting("sales-chatbot-chat")]
    [RequestSizeLimit(SalesChatbotDefaults.PublicRequestSizeLimitBytes)]
    public async Task<IActionResult> Init(string? conversationGuid)
    {
        try
        {
            // Settings are loaded inside the try, so any failure here still ends as an ok=false
            // JSON reply.
            var store = await _storeContext.GetCurrentStoreAsync();
            var settings = await _settingService.LoadSettingAsync<SalesChatbotSettings>(store.Id);
            if (!settings.Enabled)
                return NotFound();

            var language = await _workContext.GetWorkingLanguageAsync();

            // A customer mismatch becomes NotFound. An unknown or expired guid only leaves the
            // conversation null, and the widget then shows just the greeting.
            var (conversation, invalidSession) = await ResolveConversationAsync(conversationGuid, store.Id, EffectiveSessionTimeoutMinutes(settings));
            if (invalidSession)
                return NotFound();

            var status = await _licenseService.GetStatusAsync();
            // The start lock is consulted only when no conversation resolved, so an active
            // conversation keeps loading even while new starts are locked.
            var locked = conversation is null && await _licenseService.IsConversationStartLockedAsync(store.Id);

            var greeting = !string.IsNullOrWhiteSpace(settings.GreetingMessage)
                ? settings.GreetingMessage!
                : await WidgetResourceAsync("GreetingDefault", language.Id);

            var messages = new List<object>();
            if (conversation is not null)
            {
                // Rule messages are sent back as html and all others as text. Any source other
                // than User, including System, is shown as bot.
                foreach (var message in await _conversationService.GetMessagesAsync(conversation.Id))
                {
                    messages.Add(new
                    {
                        role = message.Source == ChatbotMessageSource.User ? "user" : "bot",
                        html = message.Source == ChatbotMessageSource.Rule ? message.Text : null,
                        text = message.Source == ChatbotMessageSource.Rule ? null : message.Text
                    });
                }
            }

            // The unavailable text is filled in only when locked is true; otherwise it is null.
            return Json(new
            {
                ok = true,
                greeting,
                quickReplies = await ResolveQuickRepliesAsync(settings, language.Id),
                leadCapture = settings.LeadCaptureEnabled,
                trial = status.IsTrial,
                locked,
                unavailable = locked ? await WidgetResourceAsync("Unavailable", language.Id) : null,
                messages
            });
        }
        catch (Exception exc)
        {
            await _logger.ErrorAsync("SalesChatbot: Init failed.", exc);
            // ok=false tells the widget that initialisation failed, with no message text.
            return Json(new { ok = false });
        }
    }

    [HttpPost]
    [CheckLanguageSeoCode(true)]
    [EnableRateLimiting("sales-chatbot-chat")]
    [RequestSizeLimit(SalesChatbotDefaults.PublicRequestSizeLimitBytes)]
    public async Task<IActionResult> Message(string? conversationGuid, string? text)
    {
        // Unlike Init, these calls sit outside the try, so a failure here is not turned into a
        // JSON reply.
        var store = await _storeContext.GetCurrentStoreAsync();
        var settings = await _settingService.LoadSettingAsync<SalesChatbotSettings>(store.Id);
        if (!settings.Enabled)
            return NotFound();

        // Resolved before the try/catch so the error reply can still be localized.
        var language = await _workContext.GetWorkingLanguageAsync();

        try
        {
            // Trimming before both checks makes whitespace-only input count as empty and measures
            // the length without surrounding spaces.
            text = (text ?? string.Empty).Trim();
            if (text.Length == 0)
                return Json(new { ok = true, reply = new { text = await WidgetResourceAsync("Fallback.Empty", language.Id) } });

            // With a setting of 0, a 1001-character message gets the TooLong reply and is not
            // stored.
            var maxLength = settings.MaxMessageLength > 0 ? settings.MaxMessageLength : 1000;
            if (text.Length > maxLength)
                return Json(new { ok = true, reply = new { text = await WidgetResourceAsync("TooLong", language.Id) } });

            var (conversation, invalidSession) = await ResolveConversationAsync(conversationGuid, store.Id, EffectiveSessionTimeoutMinutes(settings));
            if (invalidSession)
                return NotFound();

            if (conversation is null)
            {
                // Checked only before creating a conversation, so a conversation that already
                // exists continues while starts are locked.
                if (await _licenseService.IsConversationStartLockedAsync(store.Id))
                    return Json(new { ok = true, reply = new { text = await WidgetResourceAsync("Unavailable", language.Id), offerLead = settings.LeadCaptureEnabled } });

                var currentCustomer = await _workContext.GetCurrentCustomerAsync();
                // Guests are stored with CustomerId 0, so ResolveConversationAsync later skips the
                // ownership check for their conversation.
                var customerId = await _customerService.IsRegisteredAsync(currentCustomer) ? currentCustomer.Id : 0;
                conversation = await _conversationService.CreateAsync(store.Id, customerId, language.Id, _webHelper.GetCurrentIpAddress());
            }

            // The count is compared before this turn's two messages are added. A full conversation
            // returns its guid together with the ConversationFull text.
            var maxMessages = settings.MaxMessagesPerConversation > 0 ? settings.MaxMessagesPerConversation : 40;
            if (conversation.MessageCount >= maxMessages)
                return Json(new { ok = true, conversationGuid = conversation.ConversationGuid, reply = new { text = await WidgetResourceAsync("ConversationFull", language.Id), offerLead = settings.LeadCaptureEnabled } });

            // The limit is admin-configurable; without an upper bound a misconfigured value
            // (e.g. 30000000) would make the limit unreachable.
            var rateLimit = Math.Clamp(settings.RateLimitMessagesPerMinute, 1, 120);
            // The clamp turns a setting of 0 into 1 and 500 into 120. At 120, a 121st user message
            // within the last minute gets the TooFast reply instead of being stored.
            var recent = await _conversationService.CountRecentUserMessagesAsync(conversation.Id, DateTime.UtcNow.AddMinutes(-1));
            if (recent >= rateLimit)
                return Json(new { ok = true, conversationGuid = conversation.ConversationGuid, reply = new { text = await WidgetResourceAsync("TooFast", language.Id) } });

            // History is captured BEFORE the new user turn so the provider gets clean
            // alternating context.
            var history = await BuildHistoryAsync(conversation.Id);

            // The user turn is stored with zero entry id and zero token counts, because those
            // belong to the answer.
            await _conversationService.AddMessageAsync(conversation, ChatbotMessageSource.User, text, 0, 0, 0);

            // The new text is passed separately from the history, which holds only earlier turns.
            var result = await _engineService.EvaluateAsync(text, store.Id, language.Id, history);

            // Rule answers are kept as HTML, which Init later returns as html; AI answers are kept
            // as plain text.
            var stored = result.Source == ChatbotMessageSource.Rule ? result.AnswerHtml : result.Text;
            await _conversationService.AddMessageAsync(conversation, result.Source, stored ?? string.Empty, result.MatchedEntryId, result.TokensIn, result.TokensOut);

            // The guid is returned on every normal reply so the widget can send it back on the
            // next turn.
            return Json(new { ok = true, conversationGuid = conversation.ConversationGuid, reply = ToReplyPayload(result) });
        }
        catch (Exception exc)
        {
            await _logger.ErrorAsync("SalesChatbot: Message failed.", exc);
            // Still ok=true, so the widget shows the localized error as an ordinary bot reply.
            return Json(new { ok = true, reply = new { text = await WidgetResourceAsync("Error", language.Id) } });
        }
    }

    [HttpPost]
    [CheckLanguageSeoCode(true)]
    [EnableRateLimiting("sales-chatbot-lead")]
    [RequestSizeLimit(SalesChatbotDefaults.PublicRequestSizeLimitBytes)]
    public async Task<IActionResult> Lead(string? conversationGuid, string? name, string? email, string? phone, string? message, string? website)
    {
        var store = await _storeContext.GetCurrentStoreAsync();
        var settings = await _settingService.LoadSettingAsync<SalesChatbotSettings>(store.Id);
        // Lead capture needs both switches on; otherwise the action behaves as if it does not
        // exist.
        if (!settings.Enabled || !settings.LeadCaptureEnabled)
            return NotFound();

        // As above: every catch path needs a valid message even if localization itself fails.
        var language = await _workContext.GetWorkingLanguageAsync();

        try
        {
            // Leads stay available even when licensing locks conversations.

            // Any non-empty honeypot value gets a clean reply with no DB write.
            if (settings.HoneypotEnabled && !string.IsNullOrWhiteSpace(website))
                return Json(new { ok = true, message = await WidgetResourceAsync("Lead.Thanks", language.Id) });

            // Control characters are removed before truncation, so the limits of 128, 255, 32 and
            // 2000 apply to the cleaned text. Only the message keeps line feeds.
            name = Truncate(StripControl(name ?? string.Empty), 128);
            email = Truncate(StripControl(email ?? string.Empty), 255);
            phone = Truncate(StripControl(phone ?? string.Empty), 32);
            message = Truncate(StripControl(message ?? string.Empty, keepNewLines: true), 2000);

            var errors = new Dictionary<string, string>();
            // A name shorter than two characters or containing a URL marker fails. Phone and
            // message are not validated, and both field errors use the same localized text.
            if (name.Length < 2 || ContainsUrl(name))
                errors["name"] = await WidgetResourceAsync("Lead.Invalid", language.Id);
            if (!IsValidEmail(email))
                errors["email"] = await WidgetResourceAsync("Lead.Invalid", language.Id);

            // Errors are keyed by field name so the widget can place each one next to its input.
            if (errors.Count > 0)
                return Json(new { ok = false, errors });

            var ip = _webHelper.GetCurrentIpAddress();
            // A fourth lead from the same IP within ten minutes gets the TooMany text with ok=true
            // and nothing is inserted.
            if (await _leadService.CountRecentLeadsByIpAsync(ip, DateTime.UtcNow.AddMinutes(-10)) >= 3)
                return Json(new { ok = true, message = await WidgetResourceAsync("Lead.TooMany", language.Id) });

            // This runs after validation and the IP limit. A missing or expired guid leaves the
            // conversation null, and the lead is then stored with ConversationId 0.
            var (conversation, invalidSession) = await ResolveConversationAsync(conversationGuid, store.Id, EffectiveSessionTimeoutMinutes(settings));
            if (invalidSession)
                return NotFound();

            if (conversation is not null)
            {
                // A lead this quickly after conversation creation is treated as bot traffic;
                // reply as success with no DB write.
                if ((DateTime.UtcNow - conversation.CreatedOnUtc).TotalSeconds < SalesChatbotDefaults.LeadMinSecondsAfterConversationStart)
                    return Json(new { ok = true, message = await WidgetResourceAsync("Lead.Thanks", language.Id) });

                // A per-conversation cap that works alongside the per-IP limit above.
                if (await _leadService.CountLeadsByConversationAsync(conversation.Id) >= SalesChatbotDefaults.MaxLeadsPerConversation)
                    return Json(new { ok = true, message = await WidgetResourceAsync("Lead.TooMany", language.Id) });
            }

            // Every accepted lead starts in the New status and records the request IP.
            await _leadService.InsertLeadAsync(new ChatbotLead
            {
                StoreId = store.Id,
                ConversationId = conversation?.Id ?? 0,
                Name = name,
                Email = email,
                Phone = phone,
                Message = message,
                Status = ChatbotLeadStatus.New,
                IpAddress = ip
            });

            var thanks = await WidgetResourceAsync("Lead.Thanks", language.Id);
            // Logging the thank-you as a System message makes it part of the conversation, where
            // BuildHistoryAsync later labels it assistant.
            if (conversation is not null)
                await _conversationService.AddMessageAsync(conversation, ChatbotMessageSource.System, thanks, 0, 0, 0);

            return Json(new { ok = true, message = thanks });
        }
        catch (Exception exc)
        {
            await _logger.ErrorAsync("SalesChatbot: Lead failed.", exc);
            // Unlike Message, failures return ok=false with a form-level error so the widget can
            // keep the form open.
            return Json(new { ok = false, errors = new { form = await WidgetResourceAsync("Error", language.Id) } });
        }
    }
}
