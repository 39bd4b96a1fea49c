/*
 * Defines one sealed record per command, each passing a fixed camelCase name string to its
 * IpcCommand base constructor and carrying only the init-only properties that command needs. Nine
 * of the sixteen commands carry no properties.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SysaVan.CameraWorker.Ipc;

public sealed record HelloCommand() : IpcCommand("hello") { public int ProtocolVersion { get; init; } }
public sealed record ListCamerasCommand() : IpcCommand("listCameras");
/// <summary>
/// CameraId has no initializer, so it stays null unless set, unlike the string properties of
/// capture, burst and setProperty, which default to empty.
/// </summary>
public sealed record ConnectCommand() : IpcCommand("connect") { public string CameraId { get; init; } }
public sealed record DisconnectCommand() : IpcCommand("disconnect");
public sealed record StartLiveViewCommand() : IpcCommand("startLiveView");
public sealed record StopLiveViewCommand() : IpcCommand("stopLiveView");
public sealed record FocusCommand() : IpcCommand("focus");
public sealed record CaptureCommand() : IpcCommand("capture")
{
    public string SessionId { get; init; } = string.Empty;
    public int ShotIndex { get; init; }
    /// <summary>
    /// PreTriggerMs is 300 unless set, while ShotIndex is 0 unless set.
    /// </summary>
    public int PreTriggerMs { get; init; } = 300;
}
public sealed record BurstCommand() : IpcCommand("burst")
{
    public string SessionId { get; init; } = string.Empty;
    /// <summary>
    /// DurationMs has no default, so it is 0 unless set.
    /// </summary>
    public int DurationMs { get; init; }
}
public sealed record GetPropertiesCommand() : IpcCommand("getProperties");
public sealed record SetPropertyCommand() : IpcCommand("setProperty")
{
    public string Name { get; init; } = string.Empty;
    /// <summary>
    /// Both Name and Value are strings, so every property value is carried as text whatever its
    /// kind.
    /// </summary>
    public string Value { get; init; } = string.Empty;
}
public sealed record PingCommand() : IpcCommand("ping");
public sealed record GetEvfCapsCommand() : IpcCommand("getEvfCaps");
public sealed record SetEvfZoomCommand() : IpcCommand("setEvfZoom") { public int Zoom { get; init; } }
/// <summary>
/// X and Y are each 0 when not set.
/// </summary>
public sealed record SetEvfZoomPositionCommand() : IpcCommand("setEvfZoomPosition") { public int X { get; init; } public int Y { get; init; } }
public sealed record GetEvfStateCommand() : IpcCommand("getEvfState");
