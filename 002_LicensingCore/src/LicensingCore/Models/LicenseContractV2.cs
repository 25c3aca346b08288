using System.Text.Json.Serialization;

namespace LicensingCore.Models;

/// <summary>
/// <c>plaintext.json</c> for the v2 offline license envelope. Wire names are specified with
/// <see cref="JsonPropertyNameAttribute"/>.
/// </summary>
public sealed class LicensePlaintextV2
{
    [JsonPropertyName("datetime_start_utc")]
    public DateTime datetime_start_utc { get; set; }

    [JsonPropertyName("datetime_end_utc")]
    public DateTime? datetime_end_utc { get; set; }

    [JsonPropertyName("client_id")]
    public string client_id { get; set; } = string.Empty;

    [JsonPropertyName("product_code")]
    public string product_code { get; set; } = string.Empty;

    [JsonPropertyName("lic_kind")]
    public string? lic_kind { get; set; }

    /// <summary>
    /// Human-readable product name for UI/messages when the product is not installed locally (wire: <c>product_name</c>).
    /// </summary>
    [JsonPropertyName("product_name")]
    public string? product_name { get; set; }

    [JsonPropertyName("hasp_id")]
    public string hasp_id { get; set; } = string.Empty;

    /// <summary>
    /// LicenseBindingHasher rejects values below 1; null leaves its hash without the max_instances
    /// segment.
    /// </summary>
    [JsonPropertyName("max_instances")]
    public int? max_instances { get; set; }

    /// <summary>
    /// Days to apply HASP cooldown escalation after a "force logout" (wire: <c>force_cooldown_days</c>).
    /// </summary>
    [JsonPropertyName("force_cooldown_days")]
    public int? force_cooldown_days { get; set; }

    /// <summary>
    /// HASP seat-conflict count (1-based) after which heartbeat marks the client blocked until license re-issue
    /// (wire: <c>conflict_attempts_before_block</c>).
    /// </summary>
    [JsonPropertyName("conflict_attempts_before_block")]
    public int? conflict_attempts_before_block { get; set; }

    /// <summary>
    /// The wire name is a C# keyword, so the property needs a different name plus this attribute.
    /// </summary>
    [JsonPropertyName("params")]
    public Dictionary<string, string> parameters { get; set; } = new();

    /// <summary>
    /// The wire name is case-sensitive as written here, unlike the snake_case names around it.
    /// </summary>
    [JsonPropertyName("Enc_16b")]
    public string Enc_16b { get; set; } = string.Empty;

    /// <summary>
    /// Expected to hold 64 lowercase hex characters, the SHA-256 digest produced by
    /// LicenseBindingHasher.
    /// </summary>
    [JsonPropertyName("hash")]
    public string hash { get; set; } = string.Empty;
}
