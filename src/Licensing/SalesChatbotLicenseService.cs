using System.Globalization;
using Microsoft.AspNetCore.Hosting;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Plugin.Misc.SalesChatbot.Services;
using Nop.Services.Configuration;
using Nop.Services.Logging;
using Nop.Services.Stores;

namespace Nop.Plugin.Misc.SalesChatbot.Licensing;

/// <summary>
/// Decides per normalized host whether the plugin is unlocked. It combines the signed key, the
/// expiry grace period and the stored online validation, and it applies a fixed trial limit of 10
/// to conversations and knowledge entries when the key does not unlock.
/// </summary>
public class SalesChatbotLicenseService : ISalesChatbotLicenseService
{
    private readonly IChatbotUsageService _usageService;
    private readonly IKnowledgeBaseService _knowledgeBaseService;
    private readonly ILogger _logger;
    private readonly ISettingService _settingService;
    private readonly IStaticCacheManager _staticCacheManager;
    private readonly IStoreContext _storeContext;
    private readonly IStoreService _storeService;
    private readonly IWebHelper _webHelper;

    public SalesChatbotLicenseService(IChatbotUsageService usageService, IKnowledgeBaseService knowledgeBaseService, ILogger logger, ISettingService settingService, IStaticCacheManager staticCacheManager, IStoreContext storeContext, IStoreService storeService, IWebHelper webHelper, IWebHostEnvironment webHostEnvironment)
    {
        _usageService = usageService;
        _knowledgeBaseService = knowledgeBaseService;
        _logger = logger;
        _settingService = settingService;
        _staticCacheManager = staticCacheManager;
        _storeContext = storeContext;
        _storeService = storeService;
        _webHelper = webHelper;
    }
        /// <summary>
        /// Normalizes a host (or full URL) to a bare lowercase domain name:
        ///  * Strips a leading scheme (https://, http://) if present.
        ///  * Drops any path, query, or fragment.
        ///  * Drops any port (e.g. ":5075").
        ///  * Removes a leading "www.".
        ///  * Lowercases the result.
        ///  * Strips a trailing dot.
        ///  * Converts to ASCII (Punycode) for unicode hosts.
        /// Returns an empty string when the input is null/blank.
        /// </summary>
        private static string NormalizeHost(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            var host = value.Trim().ToLowerInvariant();
            var schemeIdx = host.IndexOf("://", StringComparison.Ordinal);
            if (schemeIdx >= 0)
            {
                host = host[(schemeIdx + 3)..];
            }

            var pathIdx = host.IndexOf('/');
            if (pathIdx >= 0)
            {
                host = host[..pathIdx];
            }

            // This runs after the path is cut, so a colon inside a path or query cannot truncate
            // the host.
            var portIdx = host.IndexOf(':');
            if (portIdx >= 0)
            {
                host = host[..portIdx];
            }

            if (host.StartsWith("www.", StringComparison.Ordinal))
            {
                host = host[4..];
            }

            host = host.TrimEnd('.');

            try
            {
                // GetAscii throws on an empty string or an invalid label. The catch keeps the
                // already-trimmed value in those cases.
                host = new IdnMapping().GetAscii(host);
            }
            catch
            {
                /* Keep the trimmed Unicode form if the mapping fails. */
            }

            return host;
        }

    private static bool HostMatchesDomain(string host, string domain)
    {
        if (string.IsNullOrEmpty(host) || string.IsNullOrEmpty(domain))
        {
            return false;
        }

        // The dot prefix makes subdomains match, so "eu.shop.com" matches "shop.com", while
        // "myshop.com" does not. Both sides must already be lowercased for the ordinal comparison
        // to hold.
        return string.Equals(host, domain, StringComparison.Ordinal)
               || host.EndsWith("." + domain, StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns the license status for the current store location.
    /// When license enforcement is off, everything is allowed.
    /// </summary>
    public virtual async Task<SalesChatbotLicenseStatus> GetStatusAsync()
    {
        // This uses the current request's store location, unlike the storeId-based methods, which
        // use the store's configured URL.
        var host = NormalizeHost(_webHelper.GetStoreLocation());
            return await ResolveStatusForHostAsync(host);
    }

    public virtual async Task<bool> IsStoreLicensedAsync(int storeId)
    {
        /* The store's configured URL drives the licence decision, so storeId is respected
         * on every route. */
        var host = await ResolveStoreHostAsync(storeId);
        var status = await ResolveStatusForHostAsync(host);
        return status.IsValid;
    }

    public virtual async Task<bool> IsConversationStartLockedAsync(int storeId)
    {
        try
        {
            /* Same store-isolated source as IsStoreLicensedAsync. */
            var host = await ResolveStoreHostAsync(storeId);
            var status = await ResolveStatusForHostAsync(host);
            if (status.IsValid)
            {
                return false;
            }

            var used = await _usageService.GetConversationsThisMonthAsync(storeId);
            // The limit is inclusive: once 10 conversations exist this month, the next start is
            // locked.
            return used >= 10;
        }
        catch
        {
            /* Fail open — never produce a permanent dead end because of an exception. */
            return false;
        }
    }

    public virtual async Task<bool> IsKnowledgeActivationLockedAsync(int storeId)
    {
        try
        {
            /* Same store-isolated source as IsStoreLicensedAsync. */
            var host = await ResolveStoreHostAsync(storeId);
            var status = await ResolveStatusForHostAsync(host);
            if (status.IsValid)
            {
                return false;
            }

            var active = await _knowledgeBaseService.CountActiveEntriesAsync(storeId);
            // Locks activation once 10 entries are active, so at most 10 can be active while
            // unlicensed.
            return active >= 10;
        }
        catch
        {
            /* Fail open — never produce a permanent dead end because of an exception. */
            return false;
        }
    }

    /// <summary>
    /// Trial usage for display: conversations this month and the trial limit.
    /// Returns zero usage when the count cannot be read.
    /// </summary>
    public virtual async Task<(int Used, int Limit)> GetTrialConversationUsageAsync(int storeId)
    {
        try
        {
            var used = await _usageService.GetConversationsThisMonthAsync(storeId);
            // The limit is 10 whether or not the store is licensed; callers decide whether to show
            // it.
            return (used, 10);
        }
        catch
        {
            return (0, 10);
        }
    }

    public virtual async Task<(int Used, int Limit)> GetTrialKnowledgeUsageAsync(int storeId)
    {
        try
        {
            var used = await _knowledgeBaseService.CountActiveEntriesAsync(storeId);
            return (used, 10);
        }
        catch
        {
            return (0, 10);
        }
    }

    public virtual void InvalidateCache()
    {
        // Removing by prefix clears the cached status of every host at once.
        _ = _staticCacheManager.RemoveByPrefixAsync("Nop.plugin.saleschatbot.license.status");
    }

    /// <summary>
    /// Returns the cached status for <paramref name="host"/>, building it on a cache miss.
    /// </summary>
    private async Task<SalesChatbotLicenseStatus> ResolveStatusForHostAsync(string host)
    {
        // Each normalized host gets its own cache entry, so different stores are cached
        // independently.
        var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(
            new CacheKey("Nop.plugin.saleschatbot.license.status." + host));

        var cached = await _staticCacheManager.GetAsync(
            cacheKey,
            async () => await BuildStatusAsync(host));
        return cached;
    }

    /// <summary>
    /// Evaluates the license key for <paramref name="host"/> (cache-miss path of
    /// <see cref="ResolveStatusForHostAsync"/>), together with the stored online validation.
    /// </summary>
    private async Task<SalesChatbotLicenseStatus> BuildStatusAsync(string host)
    {
        try
        {
            // When enforcement is off, the check returns before settings are read, so a missing or
            // broken key cannot gate anything.
            if (!SalesChatbotLicenseDefaults.EnforcementOn)
            {
                return new SalesChatbotLicenseStatus { IsValid = true, CurrentHost = host };
            }

            var rawSettings = await _settingService.LoadSettingAsync<SalesChatbotSettings>();
            // The online layer is evaluated even when the key fails, so the admin UI can still
            // show the online status.
            var online = EvaluateOnlineLayer(host, rawSettings);

            var payload = LicenseVerifier.Verify(rawSettings.LicenseKey);
            if (payload == null)
            {
                return new SalesChatbotLicenseStatus
                {
                    IsValid = false, CurrentHost = host,
                    OnlineStatus = online.Status, OnlineEnforced = online.Enforce,
                    IsOnlineObservation = online.IsObservation, OnlineReceivedAtUtc = online.ReceivedAt,
                    OnlineLastAttemptAtUtc = online.LastAttempt, OnlineLastError = online.LastError
                };
            }

            // A null domain list becomes empty, and an empty list never matches any host.
            var domains = (payload.Domains ?? Array.Empty<string>())
                .Where(d => !string.IsNullOrWhiteSpace(d))
                .Select(d => d.Trim().ToLowerInvariant())
                .ToArray();
            var now = DateTime.UtcNow;
            var hasExpiry = payload.ExpiresAt.HasValue;
            // Strictly after expiry, a 14-day grace period applies, with day 14 inclusive. A key
            // that expired 10 days ago is still valid; one that expired 15 days ago is expired. A
            // key with no expiry never expires.
            var isStrictlyExpired = hasExpiry && payload.ExpiresAt < now;
            var isInGrace = isStrictlyExpired && payload.ExpiresAt!.Value.AddDays(14) >= now;
            var isExpired = isStrictlyExpired && !isInGrace;
            /* A trial key never unlocks, regardless of its other fields. */
            var isTrialByKey = string.Equals(
                payload.Type, "Trial", StringComparison.OrdinalIgnoreCase);

            // Only the first cap domains count. With MaxDomains 2 and three listed domains, the
            // third never unlocks. A MaxDomains of zero or less means every listed domain counts.
            var cap = payload.MaxDomains > 0 ? payload.MaxDomains : domains.Length;
            var allowedDomains = domains.Take(cap).ToArray();
            var isLicensed = allowedDomains.Any(d => HostMatchesDomain(host, d));

            var isValid = isLicensed && !isTrialByKey && !isExpired;
            var isRevokedOnline = false;
            // The online layer can only revoke a key here, never grant one. It acts only when the
            // response was verified, fresh and enforced.
            if (isValid && online.Applicable && online.Enforce)
            {
                if (online.Revoked)
                {
                    isValid = false;
                    isRevokedOnline = true;
                }
                else if (online.NotFoundPersistent)
                {
                    /* The issuer has not recognized this key for 14+ days. */
                    isValid = false;
                }
            }

            return new SalesChatbotLicenseStatus
            {
                IsValid = isValid,
                HasSignedLicense = true,
                IsExpired = isExpired,
                IsInGracePeriod = isInGrace && isLicensed && !isTrialByKey,
                IsDevelopmentHost = false,
                Edition = payload.Edition,
                Tier = payload.Tier,
                Type = payload.Type,
                LicensedDomains = domains,
                MaxDomains = cap,
                ExpiresAtUtc = payload.ExpiresAt,
                LicensedTo = payload.LicensedTo,
                CurrentHost = host,
                IsRevokedOnline = isRevokedOnline,
                OnlineStatus = online.Status, OnlineEnforced = online.Enforce,
                IsOnlineObservation = online.IsObservation, OnlineReceivedAtUtc = online.ReceivedAt,
                OnlineLastAttemptAtUtc = online.LastAttempt, OnlineLastError = online.LastError
            };
        }
        catch (Exception ex)
        {
            /* Fail open: a licensing failure must never block the storefront. */
            await _logger.ErrorAsync(
                $"SalesChatbot: license evaluation failed for host '{host}'; failing open so nothing is gated.",
                ex);
            // This result returns through the same cache call as a normal status, and IsValid is
            // true on it.
            return SalesChatbotLicenseStatus.FailOpen(host);
        }
    }

    /// <summary>Host the licence decision keys off, read from the store's configured
    /// URL (or its first host). <paramref name="storeId"/> &gt; 0 resolves
    /// that store directly; &lt;= 0 falls back to the current store.</summary>
    private async Task<string> ResolveStoreHostAsync(int storeId)
    {
        try
        {
            // A storeId of zero or less uses the current store instead of looking up a store by
            // id.
            var store = storeId > 0
                ? await _storeService.GetStoreByIdAsync(storeId)
                : await _storeContext.GetCurrentStoreAsync();
            if (store != null)
            {
                if (!string.IsNullOrWhiteSpace(store.Url))
                {
                    return NormalizeHost(store.Url);
                }

                if (!string.IsNullOrWhiteSpace(store.Hosts))
                {
                    // Only the first entry of a comma, semicolon or newline separated list is
                    // used.
                    var first = store.Hosts
                        .Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                        .FirstOrDefault();
                    if (!string.IsNullOrWhiteSpace(first))
                    {
                        return NormalizeHost(first);
                    }
                }
            }
        }
        catch
        {
            /* Fall back to the current store location below. */
        }

        // Reached on an exception, a missing store, or a store with neither a URL nor any hosts.
        return NormalizeHost(_webHelper.GetStoreLocation());
    }

    /// <summary>
    /// Applies the stored periodic validation response. A missing or unverifiable response
    /// leaves the offline decision alone; only a verified response received within the last
    /// 7 days may enforce.
    /// </summary>
    private static OnlineLayerResult EvaluateOnlineLayer(string host, SalesChatbotSettings settings)
    {
        // An unparsable or missing timestamp becomes null rather than failing the evaluation.
        DateTime? lastAttempt = DateTime.TryParse(
            settings.OnlineValidationLastAttemptAtUtc, null,
            DateTimeStyles.RoundtripKind, out var parsedAttempt)
            ? parsedAttempt.ToUniversalTime()
            : (DateTime?)null;
        var lastError = string.IsNullOrEmpty(settings.OnlineValidationLastError)
            ? null
            : settings.OnlineValidationLastError;

        var responseValue = settings.OnlineValidationResponse;
        if (string.IsNullOrWhiteSpace(responseValue))
        {
            return new OnlineLayerResult { Status = "None", LastAttempt = lastAttempt, LastError = lastError };
        }

        // Verification is bound to the host, so a response stored for another domain counts as
        // "Invalid".
        var response = ValidationResponseVerifier.Verify(
            responseValue, host, null, null);
        if (response == null)
        {
            /* Present but not verifiable — forged, for another domain/product, or malformed. */
            return new OnlineLayerResult { Status = "Invalid", LastAttempt = lastAttempt, LastError = lastError };
        }

        if (!DateTime.TryParse(
                settings.OnlineValidationReceivedAtUtc, null,
                DateTimeStyles.RoundtripKind, out var receivedRaw))
        {
            return new OnlineLayerResult { Status = "Invalid", LastAttempt = lastAttempt, LastError = lastError };
        }

        var receivedAt = receivedRaw.ToUniversalTime();
        var now = DateTime.UtcNow;
        // The window is measured from local receipt time. A response received 8 days ago is
        // "Stale" and cannot enforce.
        var stale = now - receivedAt > TimeSpan.FromDays(7);
        /* A signed validation stamped from the future (>2d skew) can never be “fresh”. */
        if (DateTime.TryParse(response.ServerTime, null, DateTimeStyles.RoundtripKind, out var signedAt)
            && signedAt.ToUniversalTime() > now.AddDays(2))
        {
            stale = true;
        }
        // A null status becomes "Unknown", which is neither revoked nor not-found.
        var status = response.Status ?? "Unknown";
        if (stale)
        {
            return new OnlineLayerResult
            {
                Status = "Stale", ReceivedAt = receivedAt,
                LastAttempt = lastAttempt, LastError = lastError
            };
        }

        var notFoundPersistent = false;
        if (status.Equals("NotFound", StringComparison.OrdinalIgnoreCase)
            && DateTime.TryParse(
                settings.OnlineValidationNotFoundFirstSeenAtUtc, null,
                DateTimeStyles.RoundtripKind, out var notFoundFirstSeenRaw))
        {
            // The 14 days count from when not-found was first seen. Without a parsable first-seen
            // time, the status is never treated as persistent.
            notFoundPersistent = now - notFoundFirstSeenRaw.ToUniversalTime() >= TimeSpan.FromDays(14);
        }

        return new OnlineLayerResult
        {
            Status = status,
            Applicable = true,
            Enforce = response.Enforce,
            Revoked = status.Equals("Revoked", StringComparison.OrdinalIgnoreCase),
            NotFoundPersistent = notFoundPersistent,
            ReceivedAt = receivedAt,
            LastAttempt = lastAttempt,
            LastError = lastError
        };
    }

    /// <summary>The online layer’s contribution to the status snapshot.</summary>
    private readonly record struct OnlineLayerResult
    {
        public string Status { get; init; }
        public bool Applicable { get; init; }
        public bool Enforce { get; init; }
        public bool Revoked { get; init; }
        public bool NotFoundPersistent { get; init; }
        public DateTime? ReceivedAt { get; init; }
        public DateTime? LastAttempt { get; init; }
        public string LastError { get; init; }
        /// <summary>
        /// True when a usable verdict is present but not enforced.
        /// </summary>
        public bool IsObservation => Applicable && !Enforce;
    }
}
