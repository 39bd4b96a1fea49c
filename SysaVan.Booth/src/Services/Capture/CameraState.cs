namespace SysaVan.Booth.Services.Capture;

/// <summary>Where the camera worker stands; the names go on the wire in camelCase.</summary>
public enum CameraState
{
    Idle,
    Starting,
    Ready,
    NoCamera,
    Reconnecting,
    CrashLoop,
    VersionMismatch,
}
