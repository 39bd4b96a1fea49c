using System.Text.Json;
using System.Text.Json.Serialization;

namespace SysaVan.Booth.Services.Capture;

/// <summary>
/// What the browser remote shows about this station's printer, disk and cloud link,
/// read straight off the booth's own health.
/// </summary>
public sealed record CaptureHealthStatus(
    [property: JsonPropertyName("printer")] string Printer,
    [property: JsonPropertyName("printerReason"), JsonIgnore(Condition = JsonIgnoreCondition.Never)] string? PrinterReason,
    [property: JsonPropertyName("disk")] string Disk,
    [property: JsonPropertyName("cloud")] string Cloud)
{
    /// <summary>
    /// The cloud field only ever carries one of these two values, taken from whether the booth is
    /// online.
    /// </summary>
    public const string Online = "online";
    public const string Offline = "offline";

    public static CaptureHealthStatus From(BoothHealth health)
    {
        ArgumentNullException.ThrowIfNull(health);
        // Printer and disk levels go out as their enum names in camel case; the reason travels
        // only while the printer needs attention and is null for any other level.
        return new CaptureHealthStatus(
            Printer: JsonNamingPolicy.CamelCase.ConvertName(health.Printer.Level.ToString()),
            PrinterReason: health.Printer.Level == PrinterLevel.NeedsAttention
                ? health.Printer.Reason
                : null,
            Disk: JsonNamingPolicy.CamelCase.ConvertName(health.Disk.ToString()),
            Cloud: health.Online ? Online : Offline);
    }
}

/// <summary>
/// What the browser remote shows about this station's camera: the raw
/// <see cref="CameraState"/> in camel case, plus the connected camera's model and battery.
/// </summary>
public sealed record CameraHeartbeatStatus(
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("model"), JsonIgnore(Condition = JsonIgnoreCondition.Never)] string? Model,
    [property: JsonPropertyName("connected")] bool Connected,
    [property: JsonPropertyName("battery"), JsonIgnore(Condition = JsonIgnoreCondition.Never)] int? Battery)
{
    public static CameraHeartbeatStatus From(CameraStatus status)
    {
        ArgumentNullException.ThrowIfNull(status);
        var camera = status.Camera;
        // Connected follows whether a camera object is present, not the state, so model and
        // battery are null exactly when connected is false.
        return new CameraHeartbeatStatus(StateName(status.State), camera?.Model, Connected: camera is not null, camera?.Battery);
    }

    /// <summary>
    /// The state string is the enum name in camel case, so renaming a CameraState member changes
    /// what the remote receives.
    /// </summary>
    public static string StateName(CameraState state) => JsonNamingPolicy.CamelCase.ConvertName(state.ToString());
}
