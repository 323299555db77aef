namespace Nop.Plugin.Misc.SalesChatbot.Licensing;

/// <summary>
/// Result of evaluating the host's SalesChatbot license. IsValid drives the
/// runtime gate; the other fields drive the admin UI.
/// </summary>
public sealed class SalesChatbotLicenseStatus
{
    /// <summary>True when a verified, in-date, host-matching, non-trial
    /// license key unlocks the plugin on the current host.
    /// With enforcement off this is always true.</summary>
    public bool IsValid { get; init; }

    /// <summary>Convenience inverse of IsValid. Doesn't reflect the 'Trial'
    /// license type — that's a separate field on the signed payload.</summary>
    public bool IsTrial => !IsValid;

    /// <summary>True when the license has passed its expiry date and sits beyond
    /// the grace window — a subscription lapse, not a first-time 'not licensed here'.</summary>
    public bool IsExpired { get; init; }

    /// <summary>True when the license has passed its expiry date but sits still
    /// inside the grace window for a licensed, non-trial key. Distinct from
    /// IsExpired (which means past grace too).</summary>
    public bool IsInGracePeriod { get; init; }

    /// <summary>True if the host was treated as a local/development host.</summary>
    public bool IsDevelopmentHost { get; init; }

    /// <summary>Product edition from the signed license.</summary>
    public string Edition { get; init; }

    /// <summary>Plan tier from the signed license.</summary>
    public string Tier { get; init; }

    /// <summary>License type from the signed license, e.g. "Trial".</summary>
    public string Type { get; init; }

    /// <summary>The domains listed on the signed license (trimmed and lowercased).
    /// Empty when no signed license was verified.</summary>
    public IReadOnlyList<string> LicensedDomains { get; init; } = Array.Empty<string>();

    /// <summary>Effective domain cap for this license (the payload's MaxDomains,
    /// or the number of licensed domains when the payload omits it).</summary>
    public int MaxDomains { get; init; }

    /// <summary>Absolute expiry UTC. Null when the license is perpetual.</summary>
    public DateTime? ExpiresAtUtc { get; init; }

    /// <summary>Convenience: true when the license has no expiry, or an expiry so far
    /// in the future (year 2100 or later, or more than 50 years ahead) that it counts as
    /// perpetual.</summary>
    public bool IsPerpetual => ExpiresAtUtc == null || ExpiresAtUtc.Value.Year >= 2100
        || ExpiresAtUtc.Value > DateTime.UtcNow.AddYears(50);

    /// <summary>The individual or company the license is issued to.</summary>
    public string LicensedTo { get; init; }

    /// <summary>The host we evaluated against (normalized). Diagnostic only.</summary>
    public string CurrentHost { get; init; }

    /// <summary>True only when a signed license key was present and cryptographically
    /// verified.</summary>
    public bool HasSignedLicense { get; init; }

    /// <summary>Status of the stored online validation: the status the issuer returned
    /// (e.g. "Active", "Revoked", "NotFound"), or "None", "Invalid" or "Stale"
    /// when no usable validation is stored.</summary>
    public string OnlineStatus { get; init; } = "None";

    /// <summary>True when an enforced online validation marked this key as revoked;
    /// IsValid is false in that case.</summary>
    public bool IsRevokedOnline { get; init; }

    /// <summary>True when the stored online validation has Enforce set.</summary>
    public bool OnlineEnforced { get; init; }

    /// <summary>True when a usable validation response exists but Enforce is off.</summary>
    public bool IsOnlineObservation { get; init; }

    /// <summary>Local receipt timestamp (UTC) of the stored validation response.
    /// Responses older than 7 days are stale.</summary>
    public DateTime? OnlineReceivedAtUtc { get; init; }

    /// <summary>UTC time of the last validation attempt; null when none ever happened.</summary>
    public DateTime? OnlineLastAttemptAtUtc { get; init; }

    /// <summary>Error string from the last validation attempt. Null when none was stored.</summary>
    public string OnlineLastError { get; init; }

    /// <summary>True when license evaluation failed and the status was made permissive
    /// so that nothing is gated.</summary>
    public bool IsFailOpen { get; init; }

    /// <summary>Build the Trial status for a host with no license.</summary>
    public static SalesChatbotLicenseStatus Trial(string currentHost)
    {
        // Leaves HasSignedLicense false, OnlineStatus "None", LicensedDomains empty and MaxDomains
        // zero, so the admin UI shows a host with no key, no online result and no domains. Because
        // IsValid is false, IsTrial is true and both the conversation and knowledge limits of 10
        // apply to this host. Nothing in this result marks a licence as expired or in grace, so it
        // reads as never licensed rather than lapsed.
        return new SalesChatbotLicenseStatus { IsValid = false, CurrentHost = currentHost };
    }

    /// <summary>Build a fail-open response — the "nothing is gated" result
    /// used when evaluation throws.</summary>
    public static SalesChatbotLicenseStatus FailOpen(string currentHost)
    {
        // IsValid is true, so IsTrial is false and no limit applies, even though no key was
        // checked. IsFailOpen is the only field that distinguishes this from a genuine licence, so
        // any code that must tell the two apart has to test it. Edition, Tier, Type and LicensedTo
        // stay null and HasSignedLicense stays false, so the UI has no licence details to show.
        // OnlineStatus stays "None" and IsRevokedOnline stays false, so no online result appears
        // for this host either.
        return new SalesChatbotLicenseStatus
        {
            IsValid = true,
            IsFailOpen = true,
            CurrentHost = currentHost
        };
    }
}
