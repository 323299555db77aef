/*
 * Holds the plugin's persisted configuration as one flat settings object that the setting service
 * loads and saves; property initializers supply the defaults that a fresh install writes. It
 * covers widget placement, licensing state, appearance, AI provider parameters with spending and
 * abuse limits, notification targets and approval markers. Timestamps and cached responses are
 * kept as strings that start empty, and options such as position, theme and provider are integers
 * rather than enums.
 */
using Nop.Core.Configuration;
using Nop.Plugin.Misc.SalesChatbot.Data;

namespace Nop.Plugin.Misc.SalesChatbot;

/// <summary>
/// Sales Chatbot plugin settings. Enum-like options are stored as Int32 values.
/// </summary>
public class SalesChatbotSettings : ISettings
{
    #region Widget behavior

    public bool Enabled { get; set; }

    /// <summary>Widget corner/edge.</summary>
    public int Position { get; set; }

    /// <summary>Color scheme.</summary>
    public int Theme { get; set; }

    public int AvatarMode { get; set; }

    public int AvatarPictureId { get; set; }

    /// <summary>
    /// Starts empty until an administrator enters a key.
    /// </summary>
    public string LicenseKey { get; set; } = string.Empty;

    public string LicensePurchaseUrl { get; set; } = "https://selrora.com";
    /// <summary>
    /// Online validation state is stored as plain strings; each timestamp field defaults to empty
    /// until a value is written.
    /// </summary>
    public string OnlineValidationResponse { get; set; } = string.Empty;
    public string OnlineValidationReceivedAtUtc { get; set; } = string.Empty;
    public string OnlineValidationRevokedFirstSeenAtUtc { get; set; } = string.Empty;
    public string OnlineValidationNotFoundFirstSeenAtUtc { get; set; } = string.Empty;
    public string OnlineValidationLastAttemptAtUtc { get; set; } = string.Empty;
    public string OnlineValidationLastError { get; set; } = string.Empty;

    public string BotName { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to 0 because no initializer is given.
    /// </summary>
    public int AutoOpenDelaySeconds { get; set; }

    public int OperationMode { get; set; }

    public int EngineSensitivity { get; set; } = 1;

    public bool LeadCaptureEnabled { get; set; } = true;
    public string LeadNotificationEmail { get; set; } = string.Empty;

    public int LeadNotificationLanguageId { get; set; }

    public bool HideOnCheckout { get; set; } = true;

    public int ConversationRetentionDays { get; set; } = 90;
    /// <summary>
    /// The default comes from the shared SalesChatbotDefaults constant rather than a literal.
    /// </summary>
    public int ConversationSessionTimeoutMinutes { get; set; } = SalesChatbotDefaults.ConversationSessionTimeoutMinutes;

    #endregion

    #region Appearance and engagement

    public string PrimaryColor { get; set; } = "#2563eb";

    public string LauncherText { get; set; } = string.Empty;

    /// <summary>
    /// Launcher effect option 1 by default, applied after a 5-second delay.
    /// </summary>
    public int LauncherEffect { get; set; } = 1;
    public int LauncherEffectDelaySeconds { get; set; } = 5;

    public string GreetingMessage { get; set; } = string.Empty;
    public string QuickReplies { get; set; } = string.Empty;
    public int ShowOnPages { get; set; } = 1;

    #endregion

    #region AI and safety

    public string AiModelId { get; set; } = "claude-haiku-4-5";
    public string AiApiKeyEncrypted { get; set; } = string.Empty;
    public string AiBaseUrl { get; set; } = string.Empty;

    /// <summary>
    /// Decimal keeps the 0.2 default exact when it is stored and read back as a setting.
    /// </summary>
    public decimal AiTemperature { get; set; } = 0.2m;
    public int AiMaxOutputTokens { get; set; } = 400;
    public int AiTimeoutSeconds { get; set; } = SalesChatbotDefaults.AiTimeoutSeconds;
    public int AiMaxTurnsHistory { get; set; } = 6;
    public string AiSystemPromptExtra { get; set; } = string.Empty;
    public string AiConnectionOkUtc { get; set; } = string.Empty;

    public int AiProvider { get; set; }

    /// <summary>
    /// Two separate spending limits: a daily count of AI messages (500) and a monthly dollar
    /// ceiling (20.00); SpendCapAction is an integer option that defaults to 0.
    /// </summary>
    public int DailyAiMessageCap { get; set; } = 500;
    public decimal MonthlySpendCapUsd { get; set; } = 20.00m;
    public int SpendCapAction { get; set; }

    public string AiPricingJson { get; set; } = string.Empty;

    public int AiTone { get; set; }

    /// <summary>
    /// Per-visitor abuse limits: 12 messages a minute, 40 per conversation and 1000 characters per
    /// message by default.
    /// </summary>
    public int RateLimitMessagesPerMinute { get; set; } = 12;
    public int MaxMessagesPerConversation { get; set; } = 40;
    public int MaxMessageLength { get; set; } = 1000;

    public bool HoneypotEnabled { get; set; } = true;
    public string ContentFilterWords { get; set; } = string.Empty;

    public bool NotifyLeadByEmail { get; set; } = true;
    public bool NotifyAdminOnSpendCap { get; set; } = true;
    public bool NotifyAdminOnAiDown { get; set; } = true;

    public string AdminNotificationEmail { get; set; } = string.Empty;

    /// <summary>
    /// 120 minutes, so repeated admin alerts are spaced at least two hours apart by default.
    /// </summary>
    public int AdminNotificationCooldownMinutes { get; set; } = 120;

    #endregion

    #region Approval metadata

    /// <summary>
    /// Approval markers stored as strings, empty by default.
    /// </summary>
    public string KbReviewedUtc { get; set; } = string.Empty;

    public string AppearanceTouchedUtc { get; set; } = string.Empty;

    #endregion
}
