/*
 * Serves the plugin's admin configuration page: it reads SalesChatbotSettings for the active store
 * scope, combines them with the month's AI spend and per-store override flags into a
 * ConfigurationModel, and writes posted edits back after clamping the enumerated and bounded
 * fields to their allowed ranges. The GET action and the failed-validation POST path both build
 * the page through BuildModelAsync, which hands the model to ChatbotAdminModelFactory last. Saves
 * go property by property with cache clearing deferred to one ClearCacheAsync call after all
 * writes. Separate POST actions test an AI connection with unsaved form values, store or re-check
 * the license key through a heartbeat, and reset settings for one store or for all stores; the
 * license service's cache is invalidated after each of these changes.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Plugin.Misc.SalesChatbot.Factories;
using Nop.Plugin.Misc.SalesChatbot.Areas.Admin.Models.Configuration;
using Nop.Plugin.Misc.SalesChatbot.Licensing;
using Nop.Plugin.Misc.SalesChatbot.Services;
using Nop.Plugin.Misc.SalesChatbot.Services.Ai;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace Nop.Plugin.Misc.SalesChatbot.Controllers.Admin;

/// <summary>
/// Every action sits in the admin area behind admin authorization, and antiforgery tokens are
/// validated on the POST actions; each action also demands the plugin's manage permission through
/// its own CheckPermission attribute.
/// </summary>
[Area(AreaNames.ADMIN)]
[AuthorizeAdmin]
[AutoValidateAntiforgeryToken]
public class SalesChatbotConfigurationController : BasePluginController
{
    /// <summary>
    /// Concrete factory type; BuildModelAsync calls it as its final step, passing the store scope
    /// and the store whose usage counters were read.
    /// </summary>
    private readonly ChatbotAdminModelFactory _modelFactory;
    private readonly IChatbotAiService _aiService;
    private readonly IChatbotUsageService _usageService;
    private readonly IEncryptionService _encryptionService;
    private readonly ILicenseHeartbeatService _heartbeatService;
    private readonly ILocalizationService _localizationService;
    private readonly INotificationService _notificationService;
    /// <summary>
    /// Source of license status; its cache is invalidated after each key save, heartbeat and reset
    /// so the next status read is recomputed.
    /// </summary>
    private readonly ISalesChatbotLicenseService _licenseService;
    private readonly ISettingService _settingService;
    private readonly IStoreContext _storeContext;

    public SalesChatbotConfigurationController(
        ChatbotAdminModelFactory modelFactory,
        IChatbotAiService aiService,
        IChatbotUsageService usageService,
        IEncryptionService encryptionService,
        ILicenseHeartbeatService heartbeatService,
        ILocalizationService localizationService,
        INotificationService notificationService,
        ISalesChatbotLicenseService licenseService,
        ISettingService settingService,
        IStoreContext storeContext)
    {
        _modelFactory = modelFactory;
        _aiService = aiService;
        _usageService = usageService;
        _encryptionService = encryptionService;
        _heartbeatService = heartbeatService;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _licenseService = licenseService;
        _settingService = settingService;
        _storeContext = storeContext;
    }

    /// <summary>
    /// Prefixes a short key with the plugin's resource namespace, so "Configure.Saved" is looked up
    /// as "Plugins.Misc.SalesChatbot.Configure.Saved".
    /// </summary>
    private async Task<string> ResourceAsync(string shortKey)
        => await _localizationService.GetResourceAsync($"Plugins.Misc.SalesChatbot.{shortKey}");

    /// <summary>
    /// Turns a heartbeat outcome into at most one admin notification: success when the check ran
    /// and succeeded, a warning when it ran and failed, and nothing when the outcome is null or the
    /// check did not run.
    /// </summary>
    private async Task NotifyHeartbeatOutcomeAsync(LicenseHeartbeatOutcome outcome)
    {
        if (outcome is null || !outcome.Ran)
            return;

        if (outcome.Succeeded)
            _notificationService.SuccessNotification(await ResourceAsync("License.Online.Checked"));
        else
            _notificationService.WarningNotification(await ResourceAsync("License.Online.Unavailable"));
    }

    /// <summary>
    /// Copies the stored settings onto a fresh ConfigurationModel, adds this month's AI spend,
    /// fills the per-store override flags when a single store is in scope, and then lets the model
    /// factory finish it. The GET action and the failed-validation POST path both use it, so a new
    /// setting must be mapped here as well as in the save action.
    /// </summary>
    private async Task<ConfigurationModel> BuildModelAsync(int storeScope, SalesChatbotSettings settings)
    {
        // The API key itself is not copied to the model; IsAiApiKeySet only reports whether an
        // encrypted value exists, and AiConnectionOk is true whenever a timestamp of an earlier
        // successful test is stored, however old.
        var model = new ConfigurationModel
        {
            Enabled = settings.Enabled,
            BotName = settings.BotName,
            EngineSensitivity = settings.EngineSensitivity,
            LeadCaptureEnabled = settings.LeadCaptureEnabled,
            LeadNotificationEmail = settings.LeadNotificationEmail,
            HideOnCheckout = settings.HideOnCheckout,
            ConversationRetentionDays = settings.ConversationRetentionDays,
            ConversationSessionTimeoutMinutes = settings.ConversationSessionTimeoutMinutes,
            PrimaryColor = settings.PrimaryColor,
            Position = settings.Position,
            Theme = settings.Theme,
            AvatarMode = settings.AvatarMode,
            AvatarPictureId = settings.AvatarPictureId,
            LauncherText = settings.LauncherText,
            LauncherEffect = settings.LauncherEffect,
            LauncherEffectDelaySeconds = settings.LauncherEffectDelaySeconds,
            GreetingMessage = settings.GreetingMessage,
            QuickReplies = settings.QuickReplies,
            AutoOpenDelaySeconds = settings.AutoOpenDelaySeconds,
            ShowOnPages = settings.ShowOnPages,
            OperationMode = settings.OperationMode,
            AiProvider = settings.AiProvider,
            AiModelId = settings.AiModelId,
            IsAiApiKeySet = !string.IsNullOrEmpty(settings.AiApiKeyEncrypted),
            AiBaseUrl = settings.AiBaseUrl,
            AiTone = settings.AiTone,
            AiTemperature = settings.AiTemperature,
            AiMaxOutputTokens = settings.AiMaxOutputTokens,
            AiTimeoutSeconds = settings.AiTimeoutSeconds,
            AiMaxTurnsHistory = settings.AiMaxTurnsHistory,
            AiSystemPromptExtra = settings.AiSystemPromptExtra,
            AiConnectionOk = !string.IsNullOrEmpty(settings.AiConnectionOkUtc),
            DailyAiMessageCap = settings.DailyAiMessageCap,
            MonthlySpendCapUsd = settings.MonthlySpendCapUsd,
            SpendCapAction = settings.SpendCapAction,
            RateLimitMessagesPerMinute = settings.RateLimitMessagesPerMinute,
            MaxMessagesPerConversation = settings.MaxMessagesPerConversation,
            MaxMessageLength = settings.MaxMessageLength,
            HoneypotEnabled = settings.HoneypotEnabled,
            ContentFilterWords = settings.ContentFilterWords,
            NotifyLeadByEmail = settings.NotifyLeadByEmail,
            LeadNotificationLanguageId = settings.LeadNotificationLanguageId,
            NotifyAdminOnSpendCap = settings.NotifyAdminOnSpendCap,
            NotifyAdminOnAiDown = settings.NotifyAdminOnAiDown,
            AdminNotificationEmail = settings.AdminNotificationEmail,
            AdminNotificationCooldownMinutes = settings.AdminNotificationCooldownMinutes
        };

        // Usage cost is stored in millionths of a dollar. For example, 12_345_678 micro-USD
        // becomes 12.35 USD.
        // Spend (and trial) counters are kept under the real store id, so scope 0 reads the current store's.
        var usageStoreId = storeScope > 0 ? storeScope : (await _storeContext.GetCurrentStoreAsync()).Id;
        // The first tuple element is discarded; only the micro-dollar cost feeds the spend figures
        // below.
        var (_, costUsdMicro) = await _usageService.GetAiUsageAsync(usageStoreId);
        model.SpendMonthToDateUsd = Math.Round(costUsdMicro / 1_000_000m, 2);
        // Percent of the monthly cap, rounded to a whole number and capped at 100: 12.35 USD
        // against a 50 USD cap gives 24.7, which rounds to 25; 80 USD against 50 gives 160, shown
        // as 100. A cap of zero or less yields 0 instead of dividing by zero.
        model.SpendPercentUsed = settings.MonthlySpendCapUsd > 0
            ? (int)Math.Min(100, Math.Round(model.SpendMonthToDateUsd / settings.MonthlySpendCapUsd * 100))
            : 0;

        // In the all-stores scope (0) the override flags are not queried and keep their model
        // defaults. For a store, each flag records whether a store-specific row exists for that
        // property, and the save action reads these flags back to decide whether to write or
        // delete that store's row.
        if (storeScope > 0)
        {
            model.Enabled_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.Enabled, storeScope);
            model.BotName_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.BotName, storeScope);
            model.EngineSensitivity_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.EngineSensitivity, storeScope);
            model.LeadCaptureEnabled_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.LeadCaptureEnabled, storeScope);
            model.LeadNotificationEmail_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.LeadNotificationEmail, storeScope);
            model.HideOnCheckout_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.HideOnCheckout, storeScope);
            model.ConversationRetentionDays_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.ConversationRetentionDays, storeScope);
            model.ConversationSessionTimeoutMinutes_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.ConversationSessionTimeoutMinutes, storeScope);
            model.PrimaryColor_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.PrimaryColor, storeScope);
            model.Position_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.Position, storeScope);
            model.Theme_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.Theme, storeScope);
            model.AvatarMode_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.AvatarMode, storeScope);
            model.AvatarPictureId_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.AvatarPictureId, storeScope);
            model.LauncherText_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.LauncherText, storeScope);
            model.LauncherEffect_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.LauncherEffect, storeScope);
            model.LauncherEffectDelaySeconds_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.LauncherEffectDelaySeconds, storeScope);
            model.GreetingMessage_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.GreetingMessage, storeScope);
            model.QuickReplies_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.QuickReplies, storeScope);
            model.AutoOpenDelaySeconds_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.AutoOpenDelaySeconds, storeScope);
            // OperationMode has no flag in this list, matching the save action, which writes it
            // without an override check.
            model.ShowOnPages_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.ShowOnPages, storeScope);
            model.AiProvider_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.AiProvider, storeScope);
            model.AiModelId_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.AiModelId, storeScope);
            // The key's flag is checked against the encrypted property, because that is the name
            // under which the key is stored.
            model.AiApiKey_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.AiApiKeyEncrypted, storeScope);
            model.AiBaseUrl_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.AiBaseUrl, storeScope);
            model.AiTone_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.AiTone, storeScope);
            model.AiTemperature_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.AiTemperature, storeScope);
            model.AiMaxOutputTokens_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.AiMaxOutputTokens, storeScope);
            model.AiTimeoutSeconds_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.AiTimeoutSeconds, storeScope);
            model.AiMaxTurnsHistory_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.AiMaxTurnsHistory, storeScope);
            model.AiSystemPromptExtra_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.AiSystemPromptExtra, storeScope);
            model.DailyAiMessageCap_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.DailyAiMessageCap, storeScope);
            model.MonthlySpendCapUsd_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.MonthlySpendCapUsd, storeScope);
            model.SpendCapAction_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.SpendCapAction, storeScope);
            model.RateLimitMessagesPerMinute_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.RateLimitMessagesPerMinute, storeScope);
            model.MaxMessagesPerConversation_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.MaxMessagesPerConversation, storeScope);
            model.MaxMessageLength_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.MaxMessageLength, storeScope);
            model.HoneypotEnabled_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.HoneypotEnabled, storeScope);
            model.ContentFilterWords_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.ContentFilterWords, storeScope);
            model.NotifyLeadByEmail_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.NotifyLeadByEmail, storeScope);
            model.LeadNotificationLanguageId_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.LeadNotificationLanguageId, storeScope);
            model.NotifyAdminOnSpendCap_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.NotifyAdminOnSpendCap, storeScope);
            model.NotifyAdminOnAiDown_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.NotifyAdminOnAiDown, storeScope);
            model.AdminNotificationEmail_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.AdminNotificationEmail, storeScope);
            model.AdminNotificationCooldownMinutes_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.AdminNotificationCooldownMinutes, storeScope);
        }

        // The factory receives both the scope and the store whose usage was read, since the two
        // differ when the scope is 0.
        return await _modelFactory.PrepareConfigurationModelAsync(model, storeScope, usageStoreId);
    }

    /// <summary>
    /// Loads settings for the active scope, where 0 means the shared all-stores values and a store
    /// id means that store's values layered over the shared ones, and renders the plugin's admin
    /// view.
    /// </summary>
    [CheckPermission("Misc.SalesChatbot.Manage")]
    public async Task<IActionResult> Configure()
    {
        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        var settings = await _settingService.LoadSettingAsync<SalesChatbotSettings>(storeScope);
        var model = await BuildModelAsync(storeScope, settings);

        return View(SalesChatbotDefaults.AdminView("SalesChatbotConfiguration", "Configure"), model);
    }

    /// <summary>
    /// AI test-connection endpoint. Receives the AI fields as currently typed on the form
    /// (so the admin can test before saving changes) and returns a JSON result with the
    /// outcome and a localized message.
    /// </summary>
    [HttpPost]
    [CheckPermission("Misc.SalesChatbot.Manage")]
    public async Task<IActionResult> TestAiConnection(TestAiConnectionModel model)
    {
        // The provider is clamped to 0..1 as in the save action, so an out-of-range form value
        // still selects a known provider index; model id, key and base URL are passed untrimmed,
        // exactly as posted.
        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        var ok = await _aiService.TestConnectionAsync(
            storeScope, Math.Clamp(model.AiProvider, 0, 1),
            model.AiModelId, model.AiApiKey, model.AiBaseUrl);

        // Persist the last-known probe timestamp so the page reload reflects the result.
        if (ok)
        {
            // Only a success is recorded; a failed test leaves any earlier timestamp in place, so
            // AiConnectionOk keeps reflecting the last success. The value is an ISO 8601
            // round-trip string written under the active scope.
            var settings = await _settingService.LoadSettingAsync<SalesChatbotSettings>(storeScope);
            settings.AiConnectionOkUtc = DateTime.UtcNow.ToString("O");
            // The single setting is saved without clearing the cache, and the cache is then
            // cleared once so the next load sees the new timestamp.
            await _settingService.SaveSettingAsync(settings, s => s.AiConnectionOkUtc, storeScope, clearCache: false);
            await _settingService.ClearCacheAsync();
        }

        // Returns JSON shaped like { ok, message }, with message holding the localized success or
        // failure text; this action never redirects.
        return Json(new { ok, message = await ResourceAsync(ok ? "Ai.Test.Success" : "Ai.Test.Failure") });
    }

    /// <summary>
    /// Selected only when the posted form contains a "save" value. Settings are updated in memory
    /// group by group, then written property by property under the active scope, the cache is
    /// cleared once and the browser is redirected to the GET action.
    /// </summary>
    [HttpPost]
    [FormValueRequired("save")]
    [CheckPermission("Misc.SalesChatbot.Manage")]
    public async Task<IActionResult> Configure(ConfigurationModel model)
    {
        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        // The stored values are needed before anything is assigned, both for the appearance
        // comparison and as the base the posted fields overwrite.
        var settings = await _settingService.LoadSettingAsync<SalesChatbotSettings>(storeScope);

        // On invalid input nothing is saved; the page is rebuilt from the stored settings through
        // BuildModelAsync, and the validation errors stay in ModelState for the view.
        if (!ModelState.IsValid)
        {
            var prepared = await BuildModelAsync(storeScope, settings);
            return View(SalesChatbotDefaults.AdminView("SalesChatbotConfiguration", "Configure"), prepared);
        }

        // Mark appearance "touched" when an admin adjusted the widget
        var appearanceChanged = settings.PrimaryColor != model.PrimaryColor
            || settings.BotName != (model.BotName ?? string.Empty)
            || settings.GreetingMessage != (model.GreetingMessage ?? string.Empty)
            || settings.QuickReplies != (model.QuickReplies ?? string.Empty)
            || settings.LauncherText != (model.LauncherText ?? string.Empty)
            || settings.AvatarPictureId != model.AvatarPictureId;

        // Core
        settings.Enabled = model.Enabled;
        // appearanceChanged above must be computed before this block overwrites the stored values;
        // the ?? string.Empty on the posted side matches how these fields are stored here, so a
        // field posted as null compares equal to a stored empty string.
        settings.BotName = model.BotName ?? string.Empty;
        // Enumerated choices are clamped to their index ranges, so a posted sensitivity of 5 is
        // stored as 2 and -1 as 0.
        settings.EngineSensitivity = Math.Clamp(model.EngineSensitivity, 0, 2);
        settings.LeadCaptureEnabled = model.LeadCaptureEnabled;
        // Email addresses are trimmed, and null becomes an empty string.
        settings.LeadNotificationEmail = model.LeadNotificationEmail?.Trim() ?? string.Empty;
        settings.HideOnCheckout = model.HideOnCheckout;
        settings.ConversationRetentionDays = model.ConversationRetentionDays;
        // The session timeout is held between 5 and 43200 minutes (30 days); posting 2 stores 5.
        settings.ConversationSessionTimeoutMinutes = Math.Clamp(model.ConversationSessionTimeoutMinutes, 5, 43200);

        // Appearance
        settings.PrimaryColor = string.IsNullOrWhiteSpace(model.PrimaryColor) ? "#2563eb" : model.PrimaryColor.Trim();
        // A blank color just above falls back to a fixed default instead of storing an empty
        // string. Position, theme, avatar mode and the other choice fields that follow are clamped
        // to their index ranges.
        settings.Position = Math.Clamp(model.Position, 0, 1);
        settings.Theme = Math.Clamp(model.Theme, 0, 2);
        settings.AvatarMode = Math.Clamp(model.AvatarMode, 0, 1);
        // Negative picture ids are stored as 0; 0 and positive ids are kept.
        settings.AvatarPictureId = Math.Max(0, model.AvatarPictureId);
        settings.LauncherText = model.LauncherText ?? string.Empty;
        // The launcher effect accepts indexes 0 through 7; its delay and the auto-open delay are
        // each limited to 0..120 seconds.
        settings.LauncherEffect = Math.Clamp(model.LauncherEffect, 0, 7);
        settings.LauncherEffectDelaySeconds = Math.Clamp(model.LauncherEffectDelaySeconds, 0, 120);
        settings.GreetingMessage = model.GreetingMessage ?? string.Empty;
        settings.QuickReplies = model.QuickReplies ?? string.Empty;
        settings.AutoOpenDelaySeconds = Math.Clamp(model.AutoOpenDelaySeconds, 0, 120);
        settings.ShowOnPages = Math.Clamp(model.ShowOnPages, 0, 2);

        // Mode
        settings.OperationMode = Math.Clamp(model.OperationMode, 0, 2);

        // AI
        settings.AiProvider = Math.Clamp(model.AiProvider, 0, 1);
        // Model id and base URL are trimmed so stray whitespace from the form is not stored; null
        // becomes empty.
        settings.AiModelId = model.AiModelId?.Trim() ?? string.Empty;
        settings.AiBaseUrl = model.AiBaseUrl?.Trim() ?? string.Empty;
        settings.AiTone = Math.Clamp(model.AiTone, 0, 1);
        // Temperature is a decimal kept within 0 to 1, so a posted 1.4 is stored as 1.
        settings.AiTemperature = Math.Clamp(model.AiTemperature, 0m, 1m);
        settings.AiMaxOutputTokens = Math.Clamp(model.AiMaxOutputTokens, 64, 1500);
        // The timeout bounds come from SalesChatbotDefaults, unlike the literal bounds on the
        // neighbouring fields.
        settings.AiTimeoutSeconds = Math.Clamp(model.AiTimeoutSeconds, SalesChatbotDefaults.AiTimeoutMinSeconds, SalesChatbotDefaults.AiTimeoutMaxSeconds);
        // History turns range from 0 to 20; the output-token limit above ranges from 64 to 1500,
        // so 10 becomes 64 and 4000 becomes 1500.
        settings.AiMaxTurnsHistory = Math.Clamp(model.AiMaxTurnsHistory, 0, 20);
        settings.AiSystemPromptExtra = model.AiSystemPromptExtra ?? string.Empty;
        settings.DailyAiMessageCap = model.DailyAiMessageCap;
        settings.MonthlySpendCapUsd = model.MonthlySpendCapUsd;
        settings.SpendCapAction = Math.Clamp(model.SpendCapAction, 0, 1);

        // Only overwrite the stored API key when the admin typed a new one. Empty input
        // means "leave the existing key untouched" - so an accidental save doesn't wipe it.
        if (!string.IsNullOrWhiteSpace(model.AiApiKey))
            settings.AiApiKeyEncrypted = _encryptionService.EncryptText(model.AiApiKey.Trim());

        // Protection
        settings.RateLimitMessagesPerMinute = Math.Clamp(model.RateLimitMessagesPerMinute, 1, 120);
        // Rate limit is held to 1..120 messages per minute, conversation length to 5..500 messages
        // and message length to 20..4000 characters; a posted rate limit of 0 becomes 1.
        settings.MaxMessagesPerConversation = Math.Clamp(model.MaxMessagesPerConversation, 5, 500);
        settings.MaxMessageLength = Math.Clamp(model.MaxMessageLength, 20, 4000);
        settings.HoneypotEnabled = model.HoneypotEnabled;
        // Filter words are stored as posted; only null is replaced by an empty string.
        settings.ContentFilterWords = model.ContentFilterWords ?? string.Empty;

        // Lead & admin notifications
        settings.NotifyLeadByEmail = model.NotifyLeadByEmail;
        // A negative language id is stored as 0.
        settings.LeadNotificationLanguageId = Math.Max(0, model.LeadNotificationLanguageId);
        settings.NotifyAdminOnSpendCap = model.NotifyAdminOnSpendCap;
        settings.NotifyAdminOnAiDown = model.NotifyAdminOnAiDown;
        settings.AdminNotificationEmail = model.AdminNotificationEmail?.Trim() ?? string.Empty;
        // The cooldown between admin notifications is held between 5 and 1440 minutes (one day).
        settings.AdminNotificationCooldownMinutes = Math.Clamp(model.AdminNotificationCooldownMinutes, 5, 1440);

        // The timestamp is set only the first time an appearance change is saved; later changes
        // leave it unchanged, so it records the first customization rather than the latest edit.
        if (appearanceChanged && string.IsNullOrEmpty(settings.AppearanceTouchedUtc))
            settings.AppearanceTouchedUtc = DateTime.UtcNow.ToString("O");

        // Each overridable property goes through the platform's per-store helper: in scope 0, or
        // when its override box is ticked, the value is saved under the scope; with the box
        // cleared in a store scope, that store's row is deleted so the shared value applies again.
        // clearCache is false on each call so the cache is cleared once at the end.
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.Enabled, model.Enabled_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.BotName, model.BotName_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.EngineSensitivity, model.EngineSensitivity_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.LeadCaptureEnabled, model.LeadCaptureEnabled_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.LeadNotificationEmail, model.LeadNotificationEmail_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.HideOnCheckout, model.HideOnCheckout_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.ConversationRetentionDays, model.ConversationRetentionDays_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.ConversationSessionTimeoutMinutes, model.ConversationSessionTimeoutMinutes_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.PrimaryColor, model.PrimaryColor_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.Position, model.Position_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.Theme, model.Theme_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.AvatarMode, model.AvatarMode_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.AvatarPictureId, model.AvatarPictureId_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.LauncherText, model.LauncherText_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.LauncherEffect, model.LauncherEffect_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.LauncherEffectDelaySeconds, model.LauncherEffectDelaySeconds_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.GreetingMessage, model.GreetingMessage_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.QuickReplies, model.QuickReplies_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.AutoOpenDelaySeconds, model.AutoOpenDelaySeconds_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.ShowOnPages, model.ShowOnPages_OverrideForStore, storeScope, clearCache: false);
        // OperationMode has no per-store override flag
        await _settingService.SaveSettingAsync(settings, s => s.OperationMode, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.AiProvider, model.AiProvider_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.AiModelId, model.AiModelId_OverrideForStore, storeScope, clearCache: false);
        // The encrypted key is written even when no new key was typed, so the existing ciphertext
        // is saved again, or, with its override box cleared in a store scope, removed from that
        // store.
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.AiApiKeyEncrypted, model.AiApiKey_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.AiBaseUrl, model.AiBaseUrl_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.AiTone, model.AiTone_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.AiTemperature, model.AiTemperature_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.AiMaxOutputTokens, model.AiMaxOutputTokens_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.AiTimeoutSeconds, model.AiTimeoutSeconds_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.AiMaxTurnsHistory, model.AiMaxTurnsHistory_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.AiSystemPromptExtra, model.AiSystemPromptExtra_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.DailyAiMessageCap, model.DailyAiMessageCap_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.MonthlySpendCapUsd, model.MonthlySpendCapUsd_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.SpendCapAction, model.SpendCapAction_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.RateLimitMessagesPerMinute, model.RateLimitMessagesPerMinute_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.MaxMessagesPerConversation, model.MaxMessagesPerConversation_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.MaxMessageLength, model.MaxMessageLength_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.HoneypotEnabled, model.HoneypotEnabled_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.ContentFilterWords, model.ContentFilterWords_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.NotifyLeadByEmail, model.NotifyLeadByEmail_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.LeadNotificationLanguageId, model.LeadNotificationLanguageId_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.NotifyAdminOnSpendCap, model.NotifyAdminOnSpendCap_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.NotifyAdminOnAiDown, model.NotifyAdminOnAiDown_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.AdminNotificationEmail, model.AdminNotificationEmail_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.AdminNotificationCooldownMinutes, model.AdminNotificationCooldownMinutes_OverrideForStore, storeScope, clearCache: false);
        // Like OperationMode, this timestamp has no override flag and is saved under the active
        // scope as it stands, including an empty value when no appearance change has been
        // recorded.
        await _settingService.SaveSettingAsync(settings, s => s.AppearanceTouchedUtc, storeScope, clearCache: false);

        // One cache clear after all writes; without it, later loads could return cached values
        // from before the save.
        await _settingService.ClearCacheAsync();
        _notificationService.SuccessNotification(await ResourceAsync("Configure.Saved"));
        // Redirecting after the save means a browser refresh reloads the page instead of posting
        // the form again.
        return RedirectToAction("Configure");
    }

    /// <summary>
    /// Stores the license key as a shared setting whatever the active store scope is, then runs a
    /// heartbeat and reports the resulting license status.
    /// </summary>
    [HttpPost]
    [CheckPermission("Misc.SalesChatbot.Manage")]
    public async Task<IActionResult> SaveLicense(LicenseInputModel model)
    {
        // No store id is passed, so the key is loaded and saved at the all-stores level, and
        // clearCache: true clears the settings cache with this single write.
        var settings = await _settingService.LoadSettingAsync<SalesChatbotSettings>();
        settings.LicenseKey = model.LicenseKey?.Trim() ?? string.Empty;
        await _settingService.SaveSettingAsync(settings, s => s.LicenseKey, clearCache: true);

        // The license cache is dropped before the heartbeat so nothing derived from the previous
        // key is reused during the send, and again after it so GetStatusAsync is recomputed once
        // the heartbeat has run.
        _licenseService.InvalidateCache();

        var heartbeat = await _heartbeatService.SendAsync();

        _licenseService.InvalidateCache();
        var status = await _licenseService.GetStatusAsync();
        // A valid signed license gives a success message; otherwise a non-empty key gives the
        // trial warning, and an empty key shows neither, leaving only the heartbeat notice.
        if (status.IsValid && status.HasSignedLicense)
            _notificationService.SuccessNotification(await ResourceAsync("License.Saved.Valid"));
        else if (!string.IsNullOrEmpty(settings.LicenseKey))
            _notificationService.WarningNotification(await ResourceAsync("License.Saved.Trial"));

        // The heartbeat notice follows the license notice and is skipped when the heartbeat did
        // not run.
        await NotifyHeartbeatOutcomeAsync(heartbeat);

        return RedirectToAction("Configure");
    }

    /// <summary>
    /// Sends a heartbeat without changing the key, drops the cached license status so the next page
    /// load recomputes it, and reports only the heartbeat outcome.
    /// </summary>
    [HttpPost]
    [CheckPermission("Misc.SalesChatbot.Manage")]
    public async Task<IActionResult> VerifyLicenseOnline()
    {
        var outcome = await _heartbeatService.SendAsync();
        _licenseService.InvalidateCache();
        await NotifyHeartbeatOutcomeAsync(outcome);
        return RedirectToAction("Configure");
    }

    /// <summary>
    /// Resets plugin settings for the active scope: a single store loses its overrides and falls
    /// back to the shared values, while scope 0 overwrites the shared values with the class
    /// defaults.
    /// </summary>
    [HttpPost]
    [CheckPermission("Misc.SalesChatbot.Manage")]
    public async Task<IActionResult> ResetConfiguration()
    {
        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();

        // Preserve the license values so resetting doesn't force the admin
        // to re-enter their license key.
        var current = await _settingService.LoadSettingAsync<SalesChatbotSettings>();
        // A new SalesChatbotSettings carries its property initializer defaults; only the two
        // license fields are copied in from the shared settings loaded above.
        var defaults = new SalesChatbotSettings
        {
            LicenseKey = current.LicenseKey,
            LicensePurchaseUrl = current.LicensePurchaseUrl
        };

        if (storeScope > 0)
        {
            // Delete only this store's overrides so other stores keep their settings.
            var allSettings = await _settingService.GetAllSettingsAsync();
            // All setting rows are loaded and filtered in memory: only rows for this store whose
            // name begins with the settings class prefix, compared case-insensitively, are
            // deleted, and rows for other stores and for scope 0 stay as they are.
            var possibleOverrides = allSettings
                .Where(setting => setting.StoreId == storeScope
                    && setting.Name.StartsWith("SalesChatbotSettings.", StringComparison.OrdinalIgnoreCase))
                .ToList();
            await _settingService.DeleteSettingsAsync(possibleOverrides);
        }
        else
        {
            // Writes every property of the fresh defaults object at the all-stores level;
            // store-specific rows are not touched, so stores with overrides keep them.
            await _settingService.SaveSettingAsync(defaults);
        }

        // Both the settings cache and the license cache are cleared so the redirected page and the
        // next license check read the reset values.
        await _settingService.ClearCacheAsync();
        _licenseService.InvalidateCache();

        _notificationService.SuccessNotification(await ResourceAsync("Configure.Reset.Done"));
        return RedirectToAction("Configure");
    }
}
