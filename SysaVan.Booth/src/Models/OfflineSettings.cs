using System.Text.Json.Serialization;
using SysaVan.Booth.Services.Network.Models;

namespace SysaVan.Booth.Models;

/// <summary>Default Wi‑Fi credentials pre‑filled in the offline Wi‑Fi settings screen (editable at runtime).</summary>
public sealed record OfflineWifiDefaults
{
    [JsonPropertyName("ssid")] public string Ssid { get; init; } = string.Empty;
    /// <summary>
    /// Unset or missing in the file means WPA2, and the named converter decides how the value is
    /// spelled in JSON.
    /// </summary>
    [JsonPropertyName("security"), JsonConverter(typeof(WifiSecurityJsonConverter))] public WifiSecurity Security { get; init; } = WifiSecurity.Wpa2;
    [JsonPropertyName("savePassword")] public bool SavePassword { get; init; }

    /// <summary>
    /// A fresh instance on each access, so the defaults can never be shared or mutated through one
    /// caller.
    /// </summary>
    public static OfflineWifiDefaults Defaults => new();
}

/// <summary>
/// The offline booth's own configuration — a local, independent copy of the SaaS's upload defaults
/// (watch folder + Wi‑Fi provisioning). Never reads or writes server config.
/// </summary>
public sealed record OfflineSettings
{
    /// <summary>
    /// Empty when the key is missing from the file, and consumers have to treat that as "no folder
    /// chosen".
    /// </summary>
    [JsonPropertyName("defaultWatchFolder")] public string DefaultWatchFolder { get; init; } = string.Empty;
    /// <summary>
    /// Used only when the key is absent, so older files without Wi‑Fi settings still load with the
    /// pre-filled values.
    /// </summary>
    [JsonPropertyName("defaultWifi")] public OfflineWifiDefaults DefaultWifi { get; init; } = OfflineWifiDefaults.Defaults;

    public static OfflineSettings Defaults => new();
}
