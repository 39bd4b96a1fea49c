using System.Text.Json.Serialization;

namespace SysaVan.Booth.Models;

public sealed record OnlineSettings
{
    /// <summary>
    /// An empty string means no folder has been chosen.
    /// </summary>
    [JsonPropertyName("defaultWatchFolder")]
    public string DefaultWatchFolder { get; init; } = string.Empty;

    [JsonPropertyName("captureLibraryFolder")]
    public string CaptureLibraryFolder { get; init; } = string.Empty;

    /// <summary>
    /// PIN guests type to reveal the offline sharing URL on this device. Default <c>"3757"</c>.
    /// </summary>
    [JsonPropertyName("localSharingPin")]
    public string LocalSharingPin { get; init; } = "3757";

    public static OnlineSettings Defaults => new();
}
