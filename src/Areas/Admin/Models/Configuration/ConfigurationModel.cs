/*
 * Carries the Sales Chatbot settings between the admin configuration page and the code that reads
 * and saves them, grouped into general, visual, AI, advanced and notification regions. Most
 * settings come as a pair: the value itself and a matching _OverrideForStore flag, read together
 * with ActiveStoreScopeConfiguration to tell whether the value belongs to the chosen store scope.
 * Choice settings are stored as int values, each with an Available* list of SelectListItem entries
 * that offers the options to pick from. A few members have no display attribute and no override
 * flag, and carry status such as spend so far and connection health rather than editable settings.
 * A nested LicenseStatusModel holds license details.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace Nop.Plugin.Misc.SalesChatbot.Areas.Admin.Models.Configuration
{
    /// <summary>
    /// Sales Chatbot plugin configuration model.
    /// Per-field <c>_OverrideForStore</c> flags mark values that are set for the active store scope.
    /// </summary>
    public record ConfigurationModel : BaseNopModel, ISettingsModel
    {
        /// <summary>
        /// The constructor gives every option list and the license snapshot an empty instance, so
        /// code that enumerates them or reads their members right after construction finds empty
        /// data instead of a null reference.
        /// </summary>
        public ConfigurationModel()
        {
            // Each list starts empty; a dropdown built from it before items are added offers no
            // choices rather than throwing.
            AvailableSensitivities = new List<SelectListItem>();
            AvailablePositions = new List<SelectListItem>();
            AvailableThemes = new List<SelectListItem>();
            AvailableAvatarModes = new List<SelectListItem>();
            AvailableLauncherEffects = new List<SelectListItem>();
            AvailableShowOnPages = new List<SelectListItem>();
            AvailableOperationModes = new List<SelectListItem>();
            AvailableAiProviders = new List<SelectListItem>();
            AvailableAiTones = new List<SelectListItem>();
            AvailableSpendCapActions = new List<SelectListItem>();
            AvailableLanguages = new List<SelectListItem>();
            // Starting License as a fresh instance means License.Something can be read on a new
            // model without a null check, though its values are only defaults until filled.
            License = new LicenseStatusModel();
        }

        #region General

        /// <summary>
        /// Identifies the store scope the page is editing, and is the property ISettingsModel
        /// expects; the _OverrideForStore flags only mean something relative to this scope.
        /// </summary>
        public int ActiveStoreScopeConfiguration { get; set; }

        /// <summary>
        /// NopResourceDisplayName takes the field label from the locale resource with this key, so
        /// changing the key text changes which translated label is shown.
        /// </summary>
        [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Fields.Enabled")]
        public bool Enabled { get; set; }
        /// <summary>
        /// True when Enabled is set for the active store scope; every other _OverrideForStore flag
        /// in this model follows the same pattern for its own field.
        /// </summary>
        public bool Enabled_OverrideForStore { get; set; }

        [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Fields.BotName")]
        public string BotName { get; set; }
        public bool BotName_OverrideForStore { get; set; }

        [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Fields.EngineSensitivity")]
        public int EngineSensitivity { get; set; }
        public bool EngineSensitivity_OverrideForStore { get; set; }
        /// <summary>
        /// Supplies the options for EngineSensitivity; the selected item's string Value must
        /// convert to an int when the form binds back to EngineSensitivity.
        /// </summary>
        public IList<SelectListItem> AvailableSensitivities { get; set; }

        [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Fields.LeadCaptureEnabled")]
        public bool LeadCaptureEnabled { get; set; }
        public bool LeadCaptureEnabled_OverrideForStore { get; set; }

        [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Fields.LeadNotificationEmail")]
        public string LeadNotificationEmail { get; set; }
        public bool LeadNotificationEmail_OverrideForStore { get; set; }

        [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Fields.HideOnCheckout")]
        public bool HideOnCheckout { get; set; }
        public bool HideOnCheckout_OverrideForStore { get; set; }

        [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Fields.ConversationRetentionDays")]
        public int ConversationRetentionDays { get; set; }
        public bool ConversationRetentionDays_OverrideForStore { get; set; }

        [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Fields.ConversationSessionTimeoutMinutes")]
        public int ConversationSessionTimeoutMinutes { get; set; }
        public bool ConversationSessionTimeoutMinutes_OverrideForStore { get; set; }

        #endregion

        #region Visual

        [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Fields.PrimaryColor")]
        public string PrimaryColor { get; set; }
        public bool PrimaryColor_OverrideForStore { get; set; }

        [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Fields.Position")]
        public int Position { get; set; }
        public bool Position_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailablePositions { get; set; }

        [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Fields.Theme")]
        public int Theme { get; set; }
        public bool Theme_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableThemes { get; set; }

        [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Fields.AvatarMode")]
        public int AvatarMode { get; set; }
        public bool AvatarMode_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableAvatarModes { get; set; }

        /// <summary>
        /// UIHint("Picture") makes MVC render this int with the editor template named Picture, so
        /// the field edits a picture identifier rather than a plain number.
        /// </summary>
        [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Fields.AvatarPictureId")]
        [UIHint("Picture")]
        public int AvatarPictureId { get; set; }
        public bool AvatarPictureId_OverrideForStore { get; set; }

        [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Fields.LauncherText")]
        public string LauncherText { get; set; }
        public bool LauncherText_OverrideForStore { get; set; }

        [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Fields.LauncherEffect")]
        public int LauncherEffect { get; set; }
        public bool LauncherEffect_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableLauncherEffects { get; set; }

        [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Fields.LauncherEffectDelaySeconds")]
        public int LauncherEffectDelaySeconds { get; set; }
        public bool LauncherEffectDelaySeconds_OverrideForStore { get; set; }

        [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Fields.GreetingMessage")]
        public string GreetingMessage { get; set; }
        public bool GreetingMessage_OverrideForStore { get; set; }

        [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Fields.QuickReplies")]
        public string QuickReplies { get; set; }
        public bool QuickReplies_OverrideForStore { get; set; }

        [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Fields.AutoOpenDelaySeconds")]
        public int AutoOpenDelaySeconds { get; set; }
        public bool AutoOpenDelaySeconds_OverrideForStore { get; set; }

        [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Fields.ShowOnPages")]
        public int ShowOnPages { get; set; }
        public bool ShowOnPages_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableShowOnPages { get; set; }

        #endregion

        #region AI

        /// <summary>
        /// Unlike its neighbors, OperationMode has no _OverrideForStore flag, so this model carries
        /// no per-store override state for it.
        /// </summary>
        [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Fields.OperationMode")]
        public int OperationMode { get; set; }
        public IList<SelectListItem> AvailableOperationModes { get; set; }

        [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Fields.AiProvider")]
        public int AiProvider { get; set; }
        public bool AiProvider_OverrideForStore { get; set; }
        /// <summary>
        /// Holds the provider choices; AiProvider stores only the chosen item's value as an int, so
        /// the list and the int must agree on the numbering.
        /// </summary>
        public IList<SelectListItem> AvailableAiProviders { get; set; }

        [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Fields.AiModelId")]
        public string AiModelId { get; set; }
        public bool AiModelId_OverrideForStore { get; set; }

        /// <summary>
        /// NoTrim excludes this string from the automatic trimming applied to bound strings, so
        /// leading or trailing spaces in the submitted key are kept exactly as typed.
        /// </summary>
        [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Fields.AiApiKey")]
        [NoTrim]
        public string AiApiKey { get; set; }
        public bool AiApiKey_OverrideForStore { get; set; }
        /// <summary>
        /// Records whether a key exists as a flag kept apart from the AiApiKey string, so the two
        /// can differ: the flag can be true while the string is empty.
        /// </summary>
        public bool IsAiApiKeySet { get; set; }

        [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Fields.AiBaseUrl")]
        public string AiBaseUrl { get; set; }
        public bool AiBaseUrl_OverrideForStore { get; set; }

        [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Fields.AiTone")]
        public int AiTone { get; set; }
        public bool AiTone_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableAiTones { get; set; }

        /// <summary>
        /// Declared decimal rather than double, so a value such as 0.7 binds and compares exactly
        /// without binary rounding.
        /// </summary>
        [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Fields.AiTemperature")]
        public decimal AiTemperature { get; set; }
        public bool AiTemperature_OverrideForStore { get; set; }

        [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Fields.AiMaxOutputTokens")]
        public int AiMaxOutputTokens { get; set; }
        public bool AiMaxOutputTokens_OverrideForStore { get; set; }

        [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Fields.AiTimeoutSeconds")]
        public int AiTimeoutSeconds { get; set; }
        public bool AiTimeoutSeconds_OverrideForStore { get; set; }

        [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Fields.AiMaxTurnsHistory")]
        public int AiMaxTurnsHistory { get; set; }
        public bool AiMaxTurnsHistory_OverrideForStore { get; set; }

        [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Fields.AiSystemPromptExtra")]
        public string AiSystemPromptExtra { get; set; }
        public bool AiSystemPromptExtra_OverrideForStore { get; set; }

        [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Fields.DailyAiMessageCap")]
        public int DailyAiMessageCap { get; set; }
        public bool DailyAiMessageCap_OverrideForStore { get; set; }

        /// <summary>
        /// A decimal amount in US dollars; together with SpendCapAction it describes the limit and
        /// the response when that limit is reached.
        /// </summary>
        [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Fields.MonthlySpendCapUsd")]
        public decimal MonthlySpendCapUsd { get; set; }
        public bool MonthlySpendCapUsd_OverrideForStore { get; set; }

        [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Fields.SpendCapAction")]
        public int SpendCapAction { get; set; }
        public bool SpendCapAction_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableSpendCapActions { get; set; }

        /// <summary>
        /// Status value with no display attribute and no override flag, shown beside the cap rather
        /// than saved as a setting.
        /// </summary>
        public decimal SpendMonthToDateUsd { get; set; }

        /// <summary>
        /// Being an int, this percentage holds whole numbers only; any fraction of a percent is
        /// lost before it reaches the model.
        /// </summary>
        public int SpendPercentUsed { get; set; }

        /// <summary>
        /// Status flag for the AI connection, with no override flag, so it describes a result
        /// rather than a setting to be saved per store.
        /// </summary>
        public bool AiConnectionOk { get; set; }

        #endregion

        #region Advanced

        [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Fields.RateLimitMessagesPerMinute")]
        public int RateLimitMessagesPerMinute { get; set; }
        public bool RateLimitMessagesPerMinute_OverrideForStore { get; set; }

        [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Fields.MaxMessagesPerConversation")]
        public int MaxMessagesPerConversation { get; set; }
        public bool MaxMessagesPerConversation_OverrideForStore { get; set; }

        [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Fields.MaxMessageLength")]
        public int MaxMessageLength { get; set; }
        public bool MaxMessageLength_OverrideForStore { get; set; }

        [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Fields.HoneypotEnabled")]
        public bool HoneypotEnabled { get; set; }
        public bool HoneypotEnabled_OverrideForStore { get; set; }

        /// <summary>
        /// A single string holds the whole word list; this model does not split it, so how entries
        /// are separated is decided wherever the string is read.
        /// </summary>
        [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Fields.ContentFilterWords")]
        public string ContentFilterWords { get; set; }
        public bool ContentFilterWords_OverrideForStore { get; set; }

        #endregion

        #region Notifications

        [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Fields.NotifyLeadByEmail")]
        public bool NotifyLeadByEmail { get; set; }
        public bool NotifyLeadByEmail_OverrideForStore { get; set; }

        [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Fields.LeadNotificationLanguageId")]
        public int LeadNotificationLanguageId { get; set; }
        public bool LeadNotificationLanguageId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableLanguages { get; set; }

        [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Fields.NotifyAdminOnSpendCap")]
        public bool NotifyAdminOnSpendCap { get; set; }
        public bool NotifyAdminOnSpendCap_OverrideForStore { get; set; }

        [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Fields.NotifyAdminOnAiDown")]
        public bool NotifyAdminOnAiDown { get; set; }
        public bool NotifyAdminOnAiDown_OverrideForStore { get; set; }

        [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Fields.AdminNotificationEmail")]
        public string AdminNotificationEmail { get; set; }
        public bool AdminNotificationEmail_OverrideForStore { get; set; }

        [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Fields.AdminNotificationCooldownMinutes")]
        public int AdminNotificationCooldownMinutes { get; set; }
        public bool AdminNotificationCooldownMinutes_OverrideForStore { get; set; }

        #endregion

        /// <summary>License status snapshot.</summary>
        public LicenseStatusModel License { get; set; }
    }
}
