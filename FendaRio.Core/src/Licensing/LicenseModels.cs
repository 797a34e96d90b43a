/*
 * Defines the license data shapes and the shared JSON settings used to read, write and
 * canonicalise them.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FendaRio.Core.Licensing;

public enum LicenseState
{
    Activated,
    Trial,
    TrialExpiredWatermarked,
    MachineMismatch,
    UpdateRequired,
    InvalidTampered
}

/// <summary>
/// Property names come from the explicit attributes. Case-insensitive matching lets files with
/// differently cased keys still load. Indented output only affects stored files and tokens, because
/// signing re-serialises compactly.
/// </summary>
public static class LicenseJsonOptions
{
    public static readonly JsonSerializerOptions Default = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented = true
    };
}

/// <summary>
/// The whole object is canonicalised and signed. Adding or renaming a property changes the
/// canonical form, so previously issued licenses would no longer verify.
/// </summary>
public sealed class LicensePayload
{
    [JsonPropertyName("schema_version")]
    public int SchemaVersion { get; set; } = 1;

    [JsonPropertyName("product")]
    public string Product { get; set; } = "fendario-tools";

    [JsonPropertyName("key_id")]
    public string KeyId { get; set; } = "";

    [JsonPropertyName("product_sku")]
    public string ProductSku { get; set; } = "SMILE-PACK";

    [JsonPropertyName("modules")]
    public List<string> Modules { get; set; } = new();

    [JsonPropertyName("licensee_name")]
    public string LicenseeName { get; set; } = "";

    [JsonPropertyName("clinic_name")]
    public string ClinicName { get; set; } = "";

    [JsonPropertyName("inpe")]
    public string Inpe { get; set; } = "";

    [JsonPropertyName("city")]
    public string City { get; set; } = "";

    /// <summary>
    /// Holds either a machine fingerprint or "*" to accept any machine.
    /// </summary>
    [JsonPropertyName("machine_fingerprint")]
    public string MachineFingerprint { get; set; } = "";

    [JsonPropertyName("perpetual")]
    public bool Perpetual { get; set; } = true;

    [JsonPropertyName("issued_at")]
    public string IssuedAt { get; set; } = "";

    /// <summary>
    /// Date text read with DateTime.TryParse; empty or invalid text means updates are not included.
    /// </summary>
    [JsonPropertyName("updates_until")]
    public string UpdatesUntil { get; set; } = "";

    [JsonPropertyName("credit_expires_at")]
    public string CreditExpiresAt { get; set; } = "";

    [JsonPropertyName("upgrade_credit_mad")]
    public int UpgradeCreditMad { get; set; }
}

/// <summary>
/// Signature is the Base64 Ed25519 signature over the canonical JSON of Payload.
/// </summary>
public sealed class SignedLicenseDocument
{
    [JsonPropertyName("payload")]
    public LicensePayload Payload { get; set; } = new();

    [JsonPropertyName("signature")]
    public string Signature { get; set; } = "";
}
