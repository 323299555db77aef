/*
 * Checks that LicenseVerifier.Verify returns null for a key signed by a freshly generated P-256
 * key instead of the embedded one, and for a malformed key, a wrong prefix and an empty string.
 */
using System.Security.Cryptography;
using System.Text;
using Nop.Plugin.Misc.SalesChatbot.Licensing;

namespace Nop.Plugin.Misc.SalesChatbot.Tests;

public class LicensingTests
{
    /// <summary>
    /// Builds a key as "LSIG1.", the base64url UTF-8 payload, a dot, and the base64url ECDSA
    /// SHA-256 signature over those same payload bytes.
    /// </summary>
    private static string Key(string payloadJson, ECDsa signer)
    {
        var payload = Encoding.UTF8.GetBytes(payloadJson);
        return $"LSIG1.{LicenseBase64Url.Encode(payload)}.{LicenseBase64Url.Encode(signer.SignData(payload, HashAlgorithmName.SHA256))}";
    }

    [Fact]
    public void Verifier_refuses_keys_the_embedded_public_key_did_not_sign()
    {
        using var foreignKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var key = Key("{\"product\":\"Misc.SalesChatbot\",\"type\":\"Standard\",\"domains\":[\"127.0.0.1\"]}", foreignKey);

        Assert.Null(LicenseVerifier.Verify(key));
        Assert.Null(LicenseVerifier.Verify("LSIG1.not-base64!.x"));
        // key[6..] drops the six-character "LSIG1." prefix, so the same payload and signature are
        // tried under a different version prefix.
        Assert.Null(LicenseVerifier.Verify("LSIG2." + key[6..]));
        Assert.Null(LicenseVerifier.Verify(string.Empty));
    }
}
