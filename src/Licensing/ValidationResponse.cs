using System.Text.Json.Serialization;

namespace Nop.Plugin.Misc.SalesChatbot.Licensing;

/// <summary>
/// Signed validation response envelope carrying a <see cref="ValidationResponsePayload"/>.
/// </summary>
internal sealed class ValidationResponseEnvelope
{
    /// <summary>The <see cref="ValidationResponsePayload"/> JSON string.</summary>
    [JsonPropertyName("response")]
    public string Response { get; set; }
}

/// <summary>
/// Deserialized <see cref="ValidationResponseEnvelope.Response"/> payload.
/// <see cref="Nonce"/> and <see cref="ClientTimestamp"/> are echoed from the request.
/// </summary>
internal sealed class ValidationResponsePayload
{
    /// <summary>Schema version this response is signed against.</summary>
    [JsonPropertyName("schema")]
    public string Schema { get; set; }

    /// <summary>Product identifier mirrored back from the request.</summary>
    [JsonPropertyName("product")]
    public string Product { get; set; }

    /// <summary>Normalized storefront host mirrored from the request.</summary>
    [JsonPropertyName("domain")]
    public string Domain { get; set; }

    /// <summary>Whether the issuer considers the key valid.</summary>
    [JsonPropertyName("valid")]
    public bool Valid { get; set; }

    /// <summary>Status reported by the issuer, e.g. "Active", "Revoked" or "NotFound".</summary>
    [JsonPropertyName("status")]
    public string Status { get; set; }

    /// <summary>Expiry as ISO-8601 UTC.</summary>
    [JsonPropertyName("expiresAt")]
    public string ExpiresAt { get; set; }

    /// <summary>Whether the issuer's verdict is enforced; when false the result is observation only.</summary>
    [JsonPropertyName("enforce")]
    public bool Enforce { get; set; }

    /// <summary>Echoed from the request — replay protection.</summary>
    [JsonPropertyName("nonce")]
    public string Nonce { get; set; }

    /// <summary>Echoed from the request — replay protection.</summary>
    [JsonPropertyName("clientTimestamp")]
    public string ClientTimestamp { get; set; }

    /// <summary>Issuer's timestamp for the response; one stamped more than two days in the
    /// future counts as stale.</summary>
    [JsonPropertyName("serverTime")]
    public string ServerTime { get; set; }
}
