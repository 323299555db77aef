using System;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace Nop.Plugin.Misc.SalesChatbot.Licensing;

/// <summary>
/// Decoded license key payload.
/// </summary>
internal sealed class LicensePayload
{
    [JsonPropertyName("product")]
    public string Product { get; set; }

    [JsonPropertyName("edition")]
    public string Edition { get; set; }

    [JsonPropertyName("tier")]
    public string Tier { get; set; }

    [JsonPropertyName("domains")]
    public string[] Domains { get; set; }

    [JsonPropertyName("maxDomains")]
    public int MaxDomains { get; set; }

    [JsonPropertyName("type")]
    public string Type { get; set; }

    [JsonPropertyName("issuedAt")]
    public DateTime? IssuedAt { get; set; }

    [JsonPropertyName("expiresAt")]
    public DateTime? ExpiresAt { get; set; }

    [JsonPropertyName("licensedTo")]
    public string LicensedTo { get; set; }
}

/// <summary>
/// Verifies LSIG1 license keys offline against the embedded public key.
/// Any failure, malformed key, bad signature, or product mismatch, returns null.
/// </summary>
internal static class LicenseVerifier
{
    /// <summary>
    /// Returns the decoded payload when the key is authentic, null otherwise.
    /// </summary>
    public static LicensePayload Verify(string licenseKey)
    {
        if (string.IsNullOrWhiteSpace(licenseKey))
            return null;

        try
        {
            var parts = licenseKey.Trim().Split('.');

            // The key must be exactly three dot-separated parts: prefix, payload and signature.
            if (parts.Length != 3)
                return null;

            if (!string.Equals(parts[0], SalesChatbotLicenseDefaults.LicensePrefix, StringComparison.Ordinal))
                return null;

            // Verify over the exact original bytes of the payload segment, no re-serialization.
            var payloadBytes = LicenseBase64Url.Decode(parts[1]);
            var signatureBytes = LicenseBase64Url.Decode(parts[2]);

            using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(SalesChatbotLicenseDefaults.EmbeddedPublicKeyBase64), out _);

            if (!ecdsa.VerifyData(payloadBytes, signatureBytes, HashAlgorithmName.SHA256))
                return null;

            // Deserialized only after the signature has passed, so unsigned JSON is never parsed.
            var payload = System.Text.Json.JsonSerializer.Deserialize<LicensePayload>(payloadBytes);

            if (payload == null)
                return null;

            // A validly signed key issued for a different product is still rejected; the
            // comparison is ordinal and case-sensitive.
            if (!string.Equals(payload.Product, SalesChatbotLicenseDefaults.ProductSystemName, StringComparison.Ordinal))
                return null;

            return payload;
        }
        catch
        {
            return null;
        }
    }
}
