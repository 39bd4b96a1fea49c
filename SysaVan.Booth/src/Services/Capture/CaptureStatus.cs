using System.Text.Json.Serialization;

namespace SysaVan.Booth.Services.Capture;

/// <summary>
/// The camera/guest-screen status of a capture session, joined by the event it ran. A
/// status is reported only for the event it was raised for.
/// </summary>
public sealed class CaptureStatus : ICaptureStatus
{
    private readonly ICameraControl _camera;
    private readonly BoothHealthMonitor? _health;
    // The request whose mirroring is on screen, carried by the heartbeat while it is.
    private string? _shownRequest;
    private string? _cameraEventId;
    private string _guestScreen = "off";

    public CaptureStatus(ICameraControl camera, BoothHealthMonitor? health = null)
    {
        _camera = camera;
        _health = health;
    }

    /// <summary>The guest screen's one-line state; "off" until set.</summary>
    public string GuestScreen => Volatile.Read(ref _guestScreen);

    internal string? CameraEventId => Volatile.Read(ref _cameraEventId);

    public void SetGuestScreen(string state)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(state);
        Volatile.Write(ref _guestScreen, state);
    }

    /// <summary>Names the request the running session is mirroring, or none once it lapses.</summary>
    public void SetShownRequest(string? requestId) => Volatile.Write(ref _shownRequest, requestId);

    /// <summary>
    /// The capture block of the heartbeat while the named event runs on the camera, or null.
    /// </summary>
    public CaptureHeartbeatStatus? ForHeartbeat(string? runningEventId)
    {
        // Read once so the comparison and the report rest on the same value even if SetCameraEvent
        // runs meanwhile.
        var cameraEventId = CameraEventId;
        // A null or empty running id never matches, even when no camera event is set, so an idle
        // booth reports no capture block.
        if (string.IsNullOrEmpty(runningEventId)
            || !string.Equals(cameraEventId, runningEventId, StringComparison.Ordinal)) return null;
        var camera = CameraHeartbeatStatus.From(_camera.Status);
        var guestScreen = GuestScreen;
        // Health is optional: with no monitor, or no current reading, the block carries null
        // health.
        var health = _health?.Current;
        return new(camera, guestScreen, health is { } ? CaptureHealthStatus.From(health) : null,
            Volatile.Read(ref _shownRequest));
    }

    /// <summary>
    /// Setting null detaches the status from every event, so later heartbeats omit the capture
    /// block.
    /// </summary>
    internal void SetCameraEvent(string? eventId) => Volatile.Write(ref _cameraEventId, eventId);
}

/// <summary>
/// The capture slot of the heartbeat — the booth's camera, guest screen and health state.
/// </summary>
public sealed record CaptureHeartbeatStatus(
    [property: JsonPropertyName("camera")] CameraHeartbeatStatus Camera,
    [property: JsonPropertyName("guestScreen")] string GuestScreen,
    [property: JsonPropertyName("health")] CaptureHealthStatus? Health = null,
    [property: JsonPropertyName("showGuestScreensRequestId")] string? ShowGuestScreensRequestId = null);
