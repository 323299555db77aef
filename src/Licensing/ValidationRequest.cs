using System.Text.Json.Serialization;

namespace Nop.Plugin.Misc.SalesChatbot.Licensing;

/// <summary>
/// Periodic license validation request. Field names are part of the wire contract.
/// </summary>
internal sealed class ValidationRequest
{
    /// <summary>Schema version of the request.</summary>
    [JsonPropertyName("schema")]
    public string Schema { get; set; }

    /// <summary>Product identifier.</summary>
    [JsonPropertyName("product")]
    public string Product { get; set; }

    /// <summary>The host the storefront is rendering on, lowercased and stripped of scheme/port/www.</summary>
    [JsonPropertyName("domain")]
    public string Domain { get; set; }

    /// <summary>The license key being validated.</summary>
    [JsonPropertyName("licenseKey")]
    public string LicenseKey { get; set; }

    /// <summary>Per-request nonce used for replay protection.</summary>
    [JsonPropertyName("nonce")]
    public string Nonce { get; set; }

    /// <summary>ISO-8601 UTC timestamp — used for replay protection.</summary>
    [JsonPropertyName("clientTimestamp")]
    public string ClientTimestamp { get; set; }

    /// <summary>Plugin version (e.g. "1.2.3").</summary>
    [JsonPropertyName("pluginVersion")]
    public string PluginVersion { get; set; }

    /// <summary>nopCommerce version on the storefront (e.g. "4.80.0").</summary>
    [JsonPropertyName("nopVersion")]
    public string NopVersion { get; set; }
}
