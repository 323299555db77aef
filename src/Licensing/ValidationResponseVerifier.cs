using System;
using System.Security.Cryptography;
using System.Text.Json;

namespace Nop.Plugin.Misc.SalesChatbot.Licensing
{
    /// <summary>
    /// Verifies and unpacks an LSVR1 ECDSA P-256 signed validation response
    /// returned by the remote license server.
    /// Fail-closed: any malformed/unverifiable response yields null.
    /// </summary>
    internal static class ValidationResponseVerifier
    {
        /// <summary>
        /// Returns the payload only when every check passes; null means reject. Nonce and timestamp
        /// checks are skipped when their expected values are null, but domain is always compared.
        /// </summary>
        public static ValidationResponsePayload Verify(
            string rawResponse,
            string expectedDomain,
            string expectedNonce = null,
            string expectedClientTimestamp = null)
        {
            if (string.IsNullOrWhiteSpace(rawResponse))
            {
                return null;
            }

            try
            {
                // The expected format is three dot-separated parts: a version tag, the base64url
                // payload, then the base64url signature.
                var parts = rawResponse.Trim().Split('.');
                if (parts.Length != 3)
                {
                    return null;
                }

                if (!string.Equals(parts[0], "LSVR1", StringComparison.Ordinal))
                {
                    return null;
                }

                var payloadBytes = LicenseBase64Url.Decode(parts[1]);
                var signature = LicenseBase64Url.Decode(parts[2]);

                // The key is imported on every call and disposed afterwards, so no ECDsa instance
                // is shared between threads.
                using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
                ecdsa.ImportSubjectPublicKeyInfo(
                    Convert.FromBase64String(SalesChatbotLicenseDefaults.EmbeddedPublicKeyBase64),
                    out _);

                // The signature covers the raw payload bytes, so it is checked before any JSON is
                // parsed.
                if (!ecdsa.VerifyData(payloadBytes, signature, HashAlgorithmName.SHA256))
                {
                    return null;
                }

                // Schema and product are checked inside the signed payload as well as the outer
                // tag, so a response signed for another product is refused.
                var payload = JsonSerializer.Deserialize<ValidationResponsePayload>(payloadBytes);
                if (payload == null)
                {
                    return null;
                }

                if (!string.Equals(payload.Schema, "LSVR1", StringComparison.Ordinal))
                {
                    return null;
                }

                if (!string.Equals(payload.Product, "Misc.SalesChatbot", StringComparison.Ordinal))
                {
                    return null;
                }

                // Bind the signed response back to THIS store/domain: prevents
                // a valid response from one site being replayed on another.
                if (!string.Equals((payload.Domain ?? string.Empty).Trim(),
                        (expectedDomain ?? string.Empty).Trim(),
                        StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                // Nonce: replay protection for one exchange.
                // ClientTimestamp: endorsement binding - the server signs
                // exactly the timestamp we sent, so a captured response cannot
                // be replayed a year later even if a nonce were reused.
                if (expectedNonce != null
                    && !string.Equals(payload.Nonce, expectedNonce, StringComparison.Ordinal))
                {
                    return null;
                }

                // This is an exact ordinal string match, so the caller must pass the timestamp
                // text exactly as it was sent.
                if (expectedClientTimestamp != null
                    && !string.Equals(payload.ClientTimestamp, expectedClientTimestamp, StringComparison.Ordinal))
                {
                    return null;
                }

                return payload;
            }
            catch
            {
                return null;
            }
        }
    }
}
