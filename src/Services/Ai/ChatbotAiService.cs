using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Nop.Core.Domain.Messages;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Services.Stores;

namespace Nop.Plugin.Misc.SalesChatbot.Services.Ai
{
    /// <summary>
    /// The AI seller's brain over the provider abstraction: build the prompt and alternating history,
    /// call the merchant's AI model, and meter it. It NEVER throws — any failure (unset key, cap
    /// reached, provider error, timeout) comes back as a non-success <see cref="ChatbotAiOutcome"/>
    /// for the caller to handle.
    /// </summary>
    public class ChatbotAiService : IChatbotAiService
    {
        /// <summary>
        /// Consecutive provider failures per store. From the third in a row an admin mail is raised
        /// (rate-limited by the notice cooldown), so a sustained outage is not a mail per visitor message.
        /// Concurrent dictionary because TryAnswerAsync reads and writes it on every turn.
        /// </summary>
        private const int SUSTAINED_FAILURE_THRESHOLD = 3;

        /// <summary>
        /// The counters are static and in memory, so they are shared by every instance and reset
        /// when the app restarts.
        /// </summary>
        private static readonly ConcurrentDictionary<int, int> _failureStreaks = new();

        /// <summary>
        /// Last admin notification per store and kind, so at most one mail per cooldown period is sent
        /// for each kind.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DateTime> _lastAdminNotices = new();

        private readonly IChatAiProviderFactory _providerFactory;
        private readonly IChatbotUsageService _usageService;
        private readonly IEmailAccountService _emailAccountService;
        private readonly IEncryptionService _encryptionService;
        private readonly ILanguageService _languageService;
        private readonly ILocalizationService _localizationService;
        private readonly ILogger _logger;
        private readonly IQueuedEmailService _queuedEmailService;
        private readonly ISettingService _settingService;
        private readonly IStoreService _storeService;
        private readonly Nop.Core.Domain.Localization.LocalizationSettings _localizationSettings;

        public ChatbotAiService(
            IChatAiProviderFactory providerFactory,
            IChatbotUsageService usageService,
            IEmailAccountService emailAccountService,
            IEncryptionService encryptionService,
            ILanguageService languageService,
            ILocalizationService localizationService,
            ILogger logger,
            IQueuedEmailService queuedEmailService,
            ISettingService settingService,
            IStoreService storeService,
            Nop.Core.Domain.Localization.LocalizationSettings localizationSettings)
        {
            _providerFactory = providerFactory;
            _usageService = usageService;
            _emailAccountService = emailAccountService;
            _encryptionService = encryptionService;
            _languageService = languageService;
            _localizationService = localizationService;
            _logger = logger;
            _queuedEmailService = queuedEmailService;
            _settingService = settingService;
            _storeService = storeService;
            _localizationSettings = localizationSettings;
        }

        #region Utilities

        /// <summary>
        /// Role alternation is not self-healing: a torn turn (the user bubble was persisted, the
        /// seller send failed) or an unanswered visitor loop makes the next call start with or
        /// contain adjacent same-role turns, which the Messages API rejects with HTTP 400.
        /// So: skip blank entries, merge adjacent same-role entries, drop leading assistants, and
        /// end with the current visitor text in the last user entry.
        /// </summary>
        private static IList<(string Role, string Text)> BuildAlternatingHistory(
            IList<(string Role, string Text)> history,
            string currentUserText)
        {
            // The input is never modified; a fresh list is built and returned.
            var merged = new List<(string Role, string Text)>();

            foreach (var (role, text) in history ?? new List<(string, string)>())
            {
                if (string.IsNullOrWhiteSpace(text))
                    continue;

                // Any role other than "user" counts as the assistant, so an unknown or null role
                // cannot add a third role.
                var normalizedRole = role == "user" ? "user" : "assistant";

                // Adjacent same-role entries are joined with a newline, so two unanswered visitor
                // messages become one user turn.
                if (merged.Count > 0 && merged[^1].Role == normalizedRole)
                    merged[^1] = (normalizedRole, merged[^1].Text + "\n" + text);
                else
                    merged.Add((normalizedRole, text));
            }

            // Drop leading assistants: the head must be a user turn.
            while (merged.Count > 0 && merged[0].Role != "user")
                merged.RemoveAt(0);

            // The current text is appended to a trailing user turn rather than added after it,
            // which would create two user turns in a row. With empty history the result is a
            // single user turn.
            if (merged.Count > 0 && merged[^1].Role == "user")
                merged[^1] = ("user", merged[^1].Text + "\n" + currentUserText);
            else
                merged.Add(("user", currentUserText));

            return merged;
        }

        /// <summary>
        /// The model call's latency budget: 3-60 s (clamped defensively; 10 s when unset).
        /// </summary>
        private static TimeSpan GetAiTimeout(SalesChatbotSettings settings)
        {
            // Zero or negative means unset and gives 10 s; other values are clamped, so 2 becomes
            // 3 and 120 becomes 60.
            var seconds = settings.AiTimeoutSeconds > 0
                ? Math.Clamp(settings.AiTimeoutSeconds, SalesChatbotDefaults.AiTimeoutMinSeconds, SalesChatbotDefaults.AiTimeoutMaxSeconds)
                : SalesChatbotDefaults.AiTimeoutSeconds;

            return TimeSpan.FromSeconds(seconds);
        }

        private async Task<ChatAiResult> CompleteAsync(
            SalesChatbotSettings settings,
            string apiKey,
            string systemPrompt,
            IList<string> contextBlocks,
            IList<(string Role, string Text)> history)
        {
            // The AI model id chosen by the merchant in the settings, with the cheap default
            // as the fallback when it is unset.
            var request = new ChatAiRequest
            {
                SystemPrompt = systemPrompt,
                ContextBlocks = contextBlocks,
                History = history,
                ModelId = string.IsNullOrWhiteSpace(settings.AiModelId) ? "claude-haiku-4-5" : settings.AiModelId.Trim(),
                Temperature = Math.Clamp(settings.AiTemperature, 0m, 1m),
                MaxOutputTokens = Math.Clamp(settings.AiMaxOutputTokens, 64, 1500),
                ApiKey = apiKey,
                BaseUrl = settings.AiBaseUrl
            };

            // The timeout token covers the whole provider call, including reading the body;
            // cancellation surfaces as a ChatAiException.
            var provider = _providerFactory.GetProvider(settings.AiProvider);
            using var cts = new CancellationTokenSource(GetAiTimeout(settings));
            return await provider.CompleteAsync(request, cts.Token);
        }

        /// <summary>
        /// Best-effort queue of a notice through the first email account, at most once per cooldown per store
        /// and kind (so it cannot become a mail loop). Only invoked when the merchant has opted in
        /// with a toggle.
        /// </summary>
        private async Task NotifyAdminAsync(int storeId, SalesChatbotSettings settings, string kind)
        {
            try
            {
                // Clamped to between 5 minutes and one day, so a zero setting cannot remove the
                // cooldown.
                var cooldown = Math.Clamp(settings.AdminNotificationCooldownMinutes, 5, 24 * 60);
                var key = $"{storeId}:{kind}";
                var now = DateTime.UtcNow;

                // Two notices that race can both pass this check, because the check and the write
                // below are separate steps.
                if (_lastAdminNotices.TryGetValue(key, out var last) && last > now.AddMinutes(-cooldown))
                    return;

                // The time is stamped before the mail is queued, so a failed send still starts the
                // cooldown and does not retry at once.
                _lastAdminNotices[key] = now;

                var accounts = await _emailAccountService.GetAllEmailAccountsAsync();
                var emailAccount = accounts.FirstOrDefault();

                // With no email account configured there is nothing to send from, so the notice is
                // silently dropped.
                if (emailAccount is null)
                    return;

                var toEmail = string.IsNullOrWhiteSpace(settings.AdminNotificationEmail)
                    ? emailAccount.Email
                    : settings.AdminNotificationEmail.Trim();

                // The mail uses the default admin language, else the first available language.
                var languageId = _localizationSettings.DefaultAdminLanguageId;

                if (await _languageService.GetLanguageByIdAsync(languageId) is null)
                {
                    var languages = await _languageService.GetAllLanguagesAsync();
                    // Falls back to id 0 if no languages exist; the resource lookup then gets 0 as
                    // its language.
                    languageId = languages.FirstOrDefault()?.Id ?? 0;
                }

                async Task<string> T(string resourceKey) =>
                    await _localizationService.GetResourceAsync(
                        "Plugins.Misc.SalesChatbot." + resourceKey, languageId);

                // The store's own name, else the first store's name, else empty, so the format
                // call always gets a value.
                var storeName = (await _storeService.GetStoreByIdAsync(storeId))?.Name
                    ?? (await _storeService.GetAllStoresAsync()).FirstOrDefault()?.Name
                    ?? string.Empty;

                var subject = string.Format(
                    await T("Notify." + kind + ".Subject"),
                    storeName);

                // The localized body is HTML-encoded and then wrapped, so the store name cannot
                // inject markup.
                var body = "<p>" + System.Net.WebUtility.HtmlEncode(
                               string.Format(await T("Notify." + kind + ".Body"), storeName))
                           + "</p>";

                await _queuedEmailService.InsertQueuedEmailAsync(new QueuedEmail
                {
                    PriorityId = (int)QueuedEmailPriority.High,
                    From = emailAccount.Email,
                    FromName = emailAccount.DisplayName,
                    To = toEmail,
                    ToName = string.Empty,
                    Subject = subject,
                    Body = body,
                    CreatedOnUtc = DateTime.UtcNow,
                    EmailAccountId = emailAccount.Id
                });
            }
            catch (Exception ex)
            {
                // Notification is best-effort: a queue failure must never lose the customer's message.
                await _logger.ErrorAsync("SalesChatbot: failed to queue the admin AI notice.", ex);
            }
        }

        #endregion

        /// <summary>
        /// The entry point for an AI answer. Returns a non-success outcome rather than throwing so the
        /// rules path keeps working with AI off, keyless, over cap or degraded.
        /// </summary>
        public virtual async Task<ChatbotAiTurnResult> TryAnswerAsync(ChatbotAiTurnRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);

            // Settings are loaded per store on every turn, so changes take effect on the next
            // message.
            var settings = await _settingService.LoadSettingAsync<SalesChatbotSettings>(request.StoreId);

            // OperationMode 0 (rules only) is the explicit off switch: no provider call.
            if (settings.OperationMode == (int)Domain.ChatbotOperationMode.RulesOnly)
                return new ChatbotAiTurnResult { Outcome = ChatbotAiOutcome.NotEnabled };

            // The stored API key; empty means unset, which means rules only rather than an
            // unauthenticated provider call.
            string apiKey;

            try
            {
                // An empty second argument to DecryptText means the platform's configured
                // encryption key is used.
                apiKey = string.IsNullOrEmpty(settings.AiApiKeyEncrypted)
                    ? string.Empty
                    : _encryptionService.DecryptText(settings.AiApiKeyEncrypted, "");
            }
            catch
            {
                apiKey = string.Empty; // undecryptable (corrupted/host key change) reads as unset
            }

            if (string.IsNullOrWhiteSpace(apiKey))
                return new ChatbotAiTurnResult { Outcome = ChatbotAiOutcome.NoApiKey };

            // The daily message cap ahead of any provider call, so rules keep working without a paid call.
            var (messagesToday, monthlyCostMicros) = await _usageService.GetAiUsageAsync(request.StoreId);

            // A cap of zero or less disables the daily check; the count is read before this call,
            // so the cap is reached once the count equals it.
            if (settings.DailyAiMessageCap > 0 && messagesToday >= settings.DailyAiMessageCap)
            {
                await _logger.InformationAsync(
                    $"SalesChatbot: daily AI message cap reached for store {request.StoreId}; degrading to rules.");

                // A daily breach is routine — no admin mail.
                return new ChatbotAiTurnResult { Outcome = ChatbotAiOutcome.DailyCapReached };
            }

            // The USD cap becomes micro-USD to compare with the recorded totals. For example, $20
            // is 20,000,000 micros.
            if (settings.MonthlySpendCapUsd > 0m &&
                monthlyCostMicros >= (long)(settings.MonthlySpendCapUsd * 1_000_000m))
            {
                if (settings.NotifyAdminOnSpendCap)
                    await NotifyAdminAsync(request.StoreId, settings, "SpendCap");

                return new ChatbotAiTurnResult { Outcome = ChatbotAiOutcome.SpendCapReached };
            }

            try
            {
                // Prompt: the base rules, then the tone pick, then the merchant's own free text;
                // history: alternating, role-correct (adjacent same-role turns would break the
                // Messages API).
                var systemPrompt = ChatbotAiPrompt.Build(settings.AiTone, settings.AiSystemPromptExtra);
                // The current message is merged in here, so the request's History must not already
                // contain it.
                var history = BuildAlternatingHistory(request.History, request.UserText);

                var completion = await CompleteAsync(settings, apiKey, systemPrompt, request.ContextBlocks, history);

                // This uses the raw setting, not the defaulted and trimmed id sent to the model; a
                // blank setting prices at the default rate.
                var costMicros = ChatbotAiPricing.EstimateCostMicros(
                    settings.AiModelId,
                    completion.TokensIn,
                    completion.TokensOut,
                    settings.AiPricingJson);

                // Only successful calls are recorded; failed or timed-out calls add nothing to the
                // daily count or the spend.
                await _usageService.RecordAiUsageAsync(request.StoreId, completion.TokensIn, completion.TokensOut, costMicros);

                // Resetting on success means only an unbroken run of failures reaches the
                // threshold.
                _failureStreaks[request.StoreId] = 0; // a good turn keeps the alert meaningful

                return new ChatbotAiTurnResult
                {
                    Outcome = ChatbotAiOutcome.Success,
                    Text = completion.Text,
                    TokensIn = completion.TokensIn,
                    TokensOut = completion.TokensOut,
                    EstimatedCostMicros = costMicros
                };
            }
            catch (Exception ex)
            {
                // provider failure never reaches the visitor
                await _logger.ErrorAsync("SalesChatbot: AI provider call failed; degrading to rules.", ex);

                // Sustained-failure admin notice (3 consecutive), not one per visitor message.
                if (_failureStreaks.AddOrUpdate(request.StoreId, 1, (_, current) => current + 1) >= SUSTAINED_FAILURE_THRESHOLD &&
                    settings.NotifyAdminOnAiDown)
                {
                    // Each failure from the third onward tries to notify, and the cooldown limits
                    // it to one mail per period.
                    await NotifyAdminAsync(request.StoreId, settings, "AiDown");
                }

                // Cancellation from the timeout lands here as well, counted as a provider failure.
                return new ChatbotAiTurnResult { Outcome = ChatbotAiOutcome.ProviderError };
            }
        }

        /// <summary>
        /// Cheap round-trip connectivity test for the settings form — one tiny call on the selected
        /// provider/model with an "ack-only" directive and a small token cap, never metered. An empty
        /// submitted key falls back to the stored key.
        /// </summary>
        public virtual async Task<bool> TestConnectionAsync(
            int storeId,
            int providerId,
            string modelId,
            string apiKey,
            string baseUrl)
        {
            try
            {
                // The settings are used only for the stored key and the timeout; the model and
                // provider come from the form.
                var settings = await _settingService.LoadSettingAsync<SalesChatbotSettings>(storeId);

                if (string.IsNullOrWhiteSpace(apiKey))
                {
                    // Unlike TryAnswerAsync, a decryption failure here goes to the general catch
                    // and is logged.
                    apiKey = string.IsNullOrEmpty(settings.AiApiKeyEncrypted)
                        ? string.Empty
                        : _encryptionService.DecryptText(settings.AiApiKeyEncrypted, "");
                }

                if (string.IsNullOrWhiteSpace(apiKey))
                    return false;

                // no usage write: the test must never skew the merchant's own numbers
                var request = new ChatAiRequest
                {
                    SystemPrompt = "Reply with the single word OK.",
                    History = new List<(string Role, string Text)> { ("user", "ping") },
                    ModelId = string.IsNullOrWhiteSpace(modelId) ? "claude-haiku-4-5" : modelId.Trim(),
                    Temperature = 0m,
                    MaxOutputTokens = 128,
                    ApiKey = apiKey.Trim(),
                    BaseUrl = baseUrl?.Trim() ?? string.Empty
                };

                // The provider id under test is passed directly, so an untested choice never has
                // to be saved first.
                var provider = _providerFactory.GetProvider(providerId);
                using var cts = new CancellationTokenSource(GetAiTimeout(settings));
                var result = await provider.CompleteAsync(request, cts.Token);

                // Any non-blank reply counts as success; the word OK itself is not checked.
                return !string.IsNullOrWhiteSpace(result.Text);
            }
            catch (ChatAiException ex) when (ex.EmptyCompletion)
            {
                // A 200 with an empty completion means the key and model reach the vendor,
                // not a connection failure.
                return true;
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync("SalesChatbot: AI connection test failed.", ex);
                return false;
            }
        }
    }
}
