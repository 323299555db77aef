/*
 * Builds a store's setup snapshot fresh on each call. It loads the plugin and widget settings for
 * that store, counts the store's active knowledge entries, and reads the license status and trial
 * usage. Every flag is then derived from those values in one object initializer, and nothing is
 * cached here.
 */
using Nop.Core.Domain.Cms;
using Nop.Plugin.Misc.SalesChatbot.Licensing;
using Nop.Services.Configuration;

namespace Nop.Plugin.Misc.SalesChatbot.Services.Onboarding;

/// <inheritdoc cref="IChatbotSetupStatusService"/>
public class ChatbotSetupStatusService : IChatbotSetupStatusService
{
    #region Fields

    private readonly IKnowledgeBaseService _knowledgeBaseService;
    private readonly ISalesChatbotLicenseService _licenseService;
    private readonly ISettingService _settingService;

    #endregion

    #region Ctor

    public ChatbotSetupStatusService(IKnowledgeBaseService knowledgeBaseService,
        ISalesChatbotLicenseService licenseService,
        ISettingService settingService)
    {
        _knowledgeBaseService = knowledgeBaseService;
        _licenseService = licenseService;
        _settingService = settingService;
    }

    #endregion

    #region Methods

    /// <inheritdoc cref="IChatbotSetupStatusService.GetSetupStatusAsync"/>
    public virtual async Task<ChatbotSetupStatus> GetSetupStatusAsync(int storeId)
    {
        var settings = await _settingService.LoadSettingAsync<SalesChatbotSettings>(storeId);
        var widgetSettings = await _settingService.LoadSettingAsync<WidgetSettings>(storeId);
        var activeEntryCount = await _knowledgeBaseService.CountActiveEntriesAsync(storeId);

        // The license status is read without a store id, while trial usage is counted for this
        // store.
        var licenseStatus = await _licenseService.GetStatusAsync();
        var usage = await _licenseService.GetTrialConversationUsageAsync(storeId);

        // WidgetActive also needs Enabled and the plugin's system name in the active widget list,
        // where a null list counts as absent. KnowledgeReviewed falls back to false once no active
        // entries remain, even if a review stamp is saved. AiConnected needs a mode other than
        // RulesOnly, a stored key and a connection stamp, so a saved key that has not passed a
        // test stays false.
        var status = new ChatbotSetupStatus
        {
            Enabled = settings.Enabled,
            WidgetActive = settings.Enabled
                && widgetSettings.ActiveWidgetSystemNames is not null
                && widgetSettings.ActiveWidgetSystemNames.Contains("Misc.SalesChatbot"),
            HasActiveKnowledge = activeEntryCount > 0,
            KnowledgeReviewed = activeEntryCount > 0
                && !string.IsNullOrEmpty(settings.KbReviewedUtc),
            AppearanceTouched = !string.IsNullOrEmpty(settings.AppearanceTouchedUtc),
            AiConnected = settings.OperationMode != (int)Domain.ChatbotOperationMode.RulesOnly
                && !string.IsNullOrEmpty(settings.AiApiKeyEncrypted)
                && !string.IsNullOrEmpty(settings.AiConnectionOkUtc),
            LeadCaptureReady = settings.LeadCaptureEnabled && settings.NotifyLeadByEmail,
            IsTrialActive = licenseStatus.IsTrial,
            TrialConversationsUsed = usage.Used,
            TrialConversationsQuota = usage.Limit
        };

        return status;
    }

    #endregion
}
