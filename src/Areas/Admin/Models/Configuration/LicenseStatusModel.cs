/*
 * Holds license, trial and online-check status for the configuration page as plain settable
 * properties with no logic; expiry and online timestamps are kept as strings, not dates.
 */
using Nop.Web.Framework.Models;

namespace Nop.Plugin.Misc.SalesChatbot.Areas.Admin.Models.Configuration;

/// <summary>
/// License status view model rendered on the Sales Chatbot configuration page.
/// </summary>
public record LicenseStatusModel : BaseNopModel
{
    #region Properties

    public bool IsLicensed { get; set; }

    public bool IsTrialActive { get; set; }

    public bool IsInGracePeriod { get; set; }

    public string? LicensedDomains { get; set; }

    public string? LicensedTo { get; set; }

    public string? ExpiresAt { get; set; }

    public bool IsPerpetual { get; set; }

    public string? CurrentHost { get; set; }

    public string? PurchaseUrl { get; set; }

    /// <summary>
    /// Used and quota counters come in pairs for conversations and knowledge; the record does not
    /// require used to stay within quota.
    /// </summary>
    public int TrialConversationsUsed { get; set; }

    public int TrialConversationsQuota { get; set; }

    public int TrialKnowledgeUsed { get; set; }

    public int TrialKnowledgeQuota { get; set; }

    public bool ShowOnlineValidation { get; set; }

    public string? OnlineStatus { get; set; }

    public bool IsRevokedOnline { get; set; }

    public bool IsOnlineObservation { get; set; }

    public string? OnlineReceivedAt { get; set; }

    public string? OnlineLastAttempt { get; set; }

    public string? OnlineLastError { get; set; }

    #endregion
}
