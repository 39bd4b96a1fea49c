/*
 * Holds this station's saved pairing credentials as JSON, with each wire name fixed by an
 * attribute.
 */
using System.Text.Json.Serialization;

namespace SysaVan.Booth.Models;

/// <summary>Saved pairing credentials of this station.</summary>
internal sealed class StoredAuth
{
    /// <summary>
    /// New instances, and stored JSON lacking schemaVersion, read as this version because the
    /// property initializer supplies it.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    [JsonPropertyName("deviceId")]
    public string DeviceId { get; init; } = string.Empty;

    [JsonPropertyName("companyId")]
    public string CompanyId { get; init; } = string.Empty;

    [JsonPropertyName("deviceName")]
    public string DeviceName { get; init; } = string.Empty;

    [JsonPropertyName("token")]
    public string Token { get; init; } = string.Empty;

    /// <summary>
    /// Has no initializer, so when unset it stays default(DateTimeOffset).
    /// </summary>
    [JsonPropertyName("pairedAt")]
    public DateTimeOffset PairedAt { get; init; }
}
