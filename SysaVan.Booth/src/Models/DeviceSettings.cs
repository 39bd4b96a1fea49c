using System.Text.Json.Serialization;

namespace SysaVan.Booth.Models;

public sealed record DeviceSettings
{
    /// <summary>
    /// Off by default.
    /// </summary>
    [JsonPropertyName("autoStartOnLogin")]
    public bool AutoStartOnLogin { get; init; }

    /// <summary>
    /// Records whether the user has already been told about the tray, so it is only shown once.
    /// </summary>
    [JsonPropertyName("notifiedAboutTray")]
    public bool NotifiedAboutTray { get; init; }

    /// <summary>
    /// PIN for opening Staff settings. When <c>null</c>, it follows the offline
    /// sharing PIN (<see cref="OnlineSettings.LocalSharingPin"/>). Set an explicit value to decouple it.
    /// </summary>
    [JsonPropertyName("staffPin")]
    public string? StaffPin { get; init; }

    /// <summary>
    /// Whether the staff-settings PIN must be entered to open Staff settings. Defaults on.
    /// </summary>
    [JsonPropertyName("staffPinOn")]
    public bool StaffPinOn { get; init; } = true;

    /// <summary>The PIN staff actually use: the explicit one if set, otherwise the sharing PIN.</summary>
    public string? StaffPinFor(string? localSharingPin) => StaffPin ?? localSharingPin;

    /// <summary>
    /// Defaults have the staff PIN required but unset, so it starts out equal to the sharing PIN.
    /// </summary>
    public static DeviceSettings Defaults => new();
}
