/*
 * Sends a license heartbeat and stores the signed verdict it returns. SendAsync gets the current
 * host from the license service and POSTs a request with a fresh nonce and timestamp. It checks
 * the reply with ValidationResponseVerifier, then writes the verdict, the attempt time and the
 * Revoked/NotFound streak stamps to SalesChatbotSettings, and finally invalidates the license
 * service's cached decision. A failed attempt updates only the attempt time and error, so the last
 * stored verdict remains. RunDueAsync calls SendAsync only once the stored verdict is older than
 * the jittered refresh window.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Nop.Services.Configuration;
using Nop.Services.Logging;
using Nop.Services.Plugins;

namespace Nop.Plugin.Misc.SalesChatbot.Licensing;

/// <summary>
/// Liveness heartbeat: POSTs the customer key and this site's host to the
/// license server, verifies the signed verdict, and caches it for the online
/// layer. Fails open: a failed attempt leaves the previous verdict in place.
/// </summary>
public class LicenseHeartbeatService : ILicenseHeartbeatService
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger _logger;
    private readonly IPluginService _pluginService;
    private readonly ISalesChatbotLicenseService _licenseService;
    private readonly ISettingService _settingService;

    public LicenseHeartbeatService(IHttpClientFactory httpClientFactory,
        ILogger logger,
        IPluginService pluginService,
        ISalesChatbotLicenseService licenseService,
        ISettingService settingService)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
        _pluginService = pluginService;
        _licenseService = licenseService;
        _settingService = settingService;
    }

    /// <summary>
    /// 16 bytes from the cryptographic RNG, base64url-encoded, so each request carries a fresh
    /// nonce that the verifier checks the response against.
    /// </summary>
    private static string NewNonce() => LicenseBase64Url.Encode(RandomNumberGenerator.GetBytes(16));

    private async Task<string> GetPluginVersionAsync()
    {
        try
        {
            // A missing descriptor or any exception gives "unknown", so a version lookup can never
            // stop the heartbeat.
            var descriptor = await _pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(SalesChatbotLicenseDefaults.ProductSystemName);
            return descriptor?.Version ?? "unknown";
        }
        catch
        {
            return "unknown";
        }
    }

    /// <summary>
    /// Records an attempt that did not yield a verdict, preserving the last
    /// verdict so the online layer keeps working off the cache.
    /// </summary>
    private async Task RecordFailureAsync(SalesChatbotSettings settings, string attemptUtc, string error)
    {
        settings.OnlineValidationLastAttemptAtUtc = attemptUtc;
        settings.OnlineValidationLastError = error;

        // Each save skips the cache clear, and one ClearCacheAsync runs after both, so later loads
        // see the new values.
        await _settingService.SaveSettingAsync(settings, s => s.OnlineValidationLastAttemptAtUtc, clearCache: false);
        await _settingService.SaveSettingAsync(settings, s => s.OnlineValidationLastError, clearCache: false);
        await _settingService.ClearCacheAsync();
    }

    /// <inheritdoc />
    public virtual async Task<LicenseHeartbeatOutcome> SendAsync()
    {
        // With enforcement off, nothing is loaded, sent or written.
        if (!SalesChatbotLicenseDefaults.EnforcementOn)
            return LicenseHeartbeatOutcome.Disabled();

        // Uses round-trip "O" format so RunDueAsync can parse it back with RoundtripKind. This one
        // stamp is used for every field written in this call.
        var attemptUtc = DateTime.UtcNow.ToString("O");
        var settings = await _settingService.LoadSettingAsync<SalesChatbotSettings>();

        try
        {
            var status = await _licenseService.GetStatusAsync();
            var host = status.CurrentHost;

            // A blank host is recorded as a failure before any network call, because the verifier
            // needs the host to match the response.
            if (string.IsNullOrWhiteSpace(host))
            {
                await RecordFailureAsync(settings, attemptUtc, "no host");
                return LicenseHeartbeatOutcome.Failed("no host");
            }

            var nonce = NewNonce();
            var clientTimestamp = DateTime.UtcNow.ToString("O");

            // A blank license key is sent as null and any other key is trimmed, so a request can
            // still go out with no key configured.
            var request = new ValidationRequest
            {
                Schema = SalesChatbotLicenseDefaults.ValidationRequestSchema,
                Product = SalesChatbotLicenseDefaults.ProductSystemName,
                Domain = host,
                LicenseKey = string.IsNullOrWhiteSpace(settings.LicenseKey) ? null : settings.LicenseKey.Trim(),
                Nonce = nonce,
                ClientTimestamp = clientTimestamp,
                PluginVersion = await GetPluginVersionAsync(),
                NopVersion = "4.90.4"
            };

            var client = _httpClientFactory.CreateClient(SalesChatbotLicenseDefaults.HeartbeatHttpClientName);
            // The one token bounds both the POST and the body read at 118, to
            // OnlineValidationTimeoutSeconds (8) in total. Expiry throws and lands in the catch as
            // "unavailable".
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(SalesChatbotLicenseDefaults.OnlineValidationTimeoutSeconds));

            using var httpResponse = await client.PostAsJsonAsync(SalesChatbotLicenseDefaults.LicenseServerValidateUrl, request, cts.Token);

            // A non-2xx reply is recorded by its numeric code, for example "HTTP 503". The
            // previous verdict is left in place.
            if (!httpResponse.IsSuccessStatusCode)
            {
                var error = $"HTTP {(int)httpResponse.StatusCode}";
                await RecordFailureAsync(settings, attemptUtc, error);
                return LicenseHeartbeatOutcome.Failed(error);
            }

            var envelope = await httpResponse.Content.ReadFromJsonAsync<ValidationResponseEnvelope>(cts.Token);
            // The response is checked against the host, nonce and timestamp of this request. A
            // null result means rejected, including when the body had no envelope.
            var verdict = ValidationResponseVerifier.Verify(envelope?.Response, host, nonce, clientTimestamp);

            if (verdict == null)
            {
                await RecordFailureAsync(settings, attemptUtc, "unverified response");
                return LicenseHeartbeatOutcome.Failed("unverified response");
            }

            // A null status becomes empty, which matches neither Revoked nor NotFound below and so
            // clears both streak stamps.
            var verdictStatus = verdict.Status ?? string.Empty;

            // Only a verified response reaches this line, and the raw response string is what gets
            // stored.
            settings.OnlineValidationResponse = envelope.Response;
            settings.OnlineValidationReceivedAtUtc = attemptUtc;
            settings.OnlineValidationLastAttemptAtUtc = attemptUtc;
            settings.OnlineValidationLastError = string.Empty;

            // Records when a Revoked streak began.
            if (verdictStatus.Equals("Revoked", StringComparison.OrdinalIgnoreCase))
            {
                // The stamp is written only when empty, so it holds the first attempt of an
                // unbroken run. Revoked results at days 1, 2 and 3 keep the day-1 stamp.
                if (string.IsNullOrEmpty(settings.OnlineValidationRevokedFirstSeenAtUtc))
                    settings.OnlineValidationRevokedFirstSeenAtUtc = attemptUtc;
            }
            else
            {
                settings.OnlineValidationRevokedFirstSeenAtUtc = string.Empty;
            }

            // Records when a NotFound streak began.
            if (verdictStatus.Equals("NotFound", StringComparison.OrdinalIgnoreCase))
            {
                // Works the same way as the Revoked stamp: it keeps the earliest NotFound attempt,
                // and any other verified status resets it.
                if (string.IsNullOrEmpty(settings.OnlineValidationNotFoundFirstSeenAtUtc))
                    settings.OnlineValidationNotFoundFirstSeenAtUtc = attemptUtc;
            }
            else
            {
                settings.OnlineValidationNotFoundFirstSeenAtUtc = string.Empty;
            }

            await _settingService.SaveSettingAsync(settings, s => s.OnlineValidationResponse, clearCache: false);
            await _settingService.SaveSettingAsync(settings, s => s.OnlineValidationReceivedAtUtc, clearCache: false);
            await _settingService.SaveSettingAsync(settings, s => s.OnlineValidationLastAttemptAtUtc, clearCache: false);
            await _settingService.SaveSettingAsync(settings, s => s.OnlineValidationLastError, clearCache: false);
            await _settingService.SaveSettingAsync(settings, s => s.OnlineValidationRevokedFirstSeenAtUtc, clearCache: false);
            await _settingService.SaveSettingAsync(settings, s => s.OnlineValidationNotFoundFirstSeenAtUtc, clearCache: false);
            // One cache clear after all six saves makes the new values visible together.
            await _settingService.ClearCacheAsync();

            // The effective status changed, drop the stale decision.
            _licenseService.InvalidateCache();

            return LicenseHeartbeatOutcome.Ok(verdictStatus);
        }
        catch (Exception ex)
        {
            // The server being unreachable is expected, never fatal here.
            await _logger.WarningAsync("SalesChatbot: online license validation attempt failed (failing open).", ex);

            // Nested so that a failing settings write cannot make the method throw. It still
            // returns Failed("unavailable").
            try
            {
                await RecordFailureAsync(settings, attemptUtc, "unavailable");
            }
            catch
            {
                // Even the audit write failed, nothing more to do, fail open.
            }

            return LicenseHeartbeatOutcome.Failed("unavailable");
        }
    }

    /// <inheritdoc />
    public virtual async Task RunDueAsync()
    {
        if (!SalesChatbotLicenseDefaults.EnforcementOn)
            return;

        var settings = await _settingService.LoadSettingAsync<SalesChatbotSettings>();

        // GetInt32(0, 61) returns 0 to 60, so the window is 24h to 25h. Example: jitter 45 gives
        // 24h45m. A verdict received 24h30m ago is not yet due.
        var refreshWindow = TimeSpan.FromHours(SalesChatbotLicenseDefaults.OnlineValidationRefreshHours)
            + TimeSpan.FromMinutes(RandomNumberGenerator.GetInt32(0, 61));

        // Starts true so that a missing or unparsable receipt time always triggers a send.
        var dueByAge = true;

        // Only successful verdicts set ReceivedAtUtc. After failed attempts the age keeps growing,
        // so every later call sends again until one succeeds.
        if (DateTime.TryParse(settings.OnlineValidationReceivedAtUtc, null, DateTimeStyles.RoundtripKind, out var lastReceived))
            dueByAge = DateTime.UtcNow - lastReceived.ToUniversalTime() >= refreshWindow;

        if (dueByAge)
            await SendAsync();
    }
}
