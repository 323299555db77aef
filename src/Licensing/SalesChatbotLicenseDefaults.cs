namespace Nop.Plugin.Misc.SalesChatbot.Licensing;

/// <summary>
/// Constants for the licensing layer. The embedded public key is the public
/// half of an ECDSA P-256 key pair.
/// </summary>
public static class SalesChatbotLicenseDefaults
{
    /// <summary>
    /// License key prefix (ECDSA P-256 / SHA-256 signature).
    /// </summary>
    public const string LicensePrefix = "LSIG1";

    /// <summary>
    /// The product/plugin system name the license key must be issued for.
    /// </summary>
    public const string ProductSystemName = "Misc.SalesChatbot";

    /// <summary>
    /// Grace period in days after a domain is unlicensed before premium
    /// features stop.
    /// </summary>
    public const int GracePeriodDays = 14;

    /// <summary>
    /// Trial tier caps, per domain.
    /// </summary>
    public const int TrialMaxConversationsPerMonth = 10;

    /// <summary>
    /// Maximum active knowledge-base entries on the Trial tier.
    /// </summary>
    public const int TrialMaxActiveKnowledgeEntries = 10;

    /// <summary>
    /// Cache key for the evaluated SalesChatbotLicenseStatus.
    /// </summary>
    public const string LicenseStatusCacheKey = "Nop.plugin.saleschatbot.license.status";

    /// <summary>
    /// Schema prefix on a signed license-server validation response envelope.
    /// </summary>
    public const string ValidationResponsePrefix = "LSVR1";

    /// <summary>
    /// Schema tag on the outbound validation request.
    /// </summary>
    public const string ValidationRequestSchema = "LSVQ1";

    /// <summary>
    /// The license server validation URL, compiled in (no setting).
    /// </summary>
    public const string LicenseServerValidateUrl = "https://vendor.example/Plugins/LicenseServer/Validate";

    /// <summary>
    /// A verdict stays effective for this many days past its receipt.
    /// </summary>
    public const int OnlineValidationWindowDays = 7;

    /// <summary>
    /// A successful validation is re-sent this often.
    /// </summary>
    public const int OnlineValidationRefreshHours = 24;

    /// <summary>
    /// Persistence window in days for a NotFound verdict streak.
    /// </summary>
    public const int OnlineNotFoundPersistenceDays = 14;

    /// <summary>
    /// Timeout for the outbound POST to the license server.
    /// </summary>
    public const int OnlineValidationTimeoutSeconds = 8;

    /// <summary>
    /// Named HttpClient used only for the license heartbeat.
    /// </summary>
    public const string HeartbeatHttpClientName = "sales-chatbot-license-heartbeat";

    /// <summary>
    /// Purchase destination for blocked notices.
    /// </summary>
    public const string DefaultPurchaseUrl = "https://vendor.example";

    /// <summary>
    /// Fallback public key used when no build-injected key is present.
    /// </summary>
    private const string TestPublicKeyBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE9RbgAvxG76wVVbiae1U8tmm5bv7qLLROLNt2lSWLnKIg1xqIA4acaYmv1Qz0vKJYYK4C+YPalwI5dFMcx8l0iw==";

    /// <summary>
    /// Whether license enforcement is active.
    /// </summary>
    public static bool EnforcementOn => true;

    /// <summary>
    /// The embedded public key: the build-injected key when present,
    /// otherwise the fallback key.
    /// </summary>
    public static string EmbeddedPublicKeyBase64 => !string.IsNullOrEmpty(BuildInjectedPublicKeyBase64)
        ? BuildInjectedPublicKeyBase64
        : TestPublicKeyBase64;

    /// <summary>
    /// The value is supplied through a ref parameter; when it is null or empty,
    /// EmbeddedPublicKeyBase64 falls back to TestPublicKeyBase64.
    /// </summary>
    private static void GetBuildInjectedPublicKey(ref string value)
    {
        value = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEYm9v/k6ouGramtJmO1migX/qe0pl52iPTLOXgjWHQOliIxa0ZAtsqXOKOTMdrGAd90LTR+JBBcWgo1esvF6G8Q==";
    }

    /// <summary>
    /// Evaluated on every read, with no caching, so EmbeddedPublicKeyBase64 is recomputed each time
    /// it is used.
    /// </summary>
    private static string BuildInjectedPublicKeyBase64
    {
        get
        {
            string value = null;
            GetBuildInjectedPublicKey(ref value);
            return value;
        }
    }
}
