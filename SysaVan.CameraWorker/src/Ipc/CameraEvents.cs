namespace SysaVan.CameraWorker.Ipc;

/// <summary>Worker → app: answer to <see cref="HelloCommand"/>.</summary>
public sealed record HelloAckEvent : IpcEvent
{
    /// <summary>
    /// The string passed to base is the event's wire tag; renaming it breaks the app's matching of
    /// this message, so each record keeps a distinct literal.
    /// </summary>
    public HelloAckEvent() : base("helloAck") { }
    public int ProtocolVersion { get; init; }
    public string WorkerVersion { get; init; } = string.Empty;
}

/// <summary>Worker → app: answer to <see cref="ListCamerasCommand"/>.</summary>
public sealed record CameraListEvent : IpcEvent
{
    public CameraListEvent() : base("cameraList") { }
    /// <summary>
    /// Defaults to an empty array rather than null, so a reply with no cameras attached still
    /// deserializes to a usable empty list.
    /// </summary>
    public IReadOnlyList<CameraInfo> Cameras { get; init; } = Array.Empty<CameraInfo>();
}

/// <summary>Worker → app: camera session is live. Terminal event of <see cref="ConnectCommand"/>.</summary>
public sealed record ConnectedEvent : IpcEvent
{
    public ConnectedEvent() : base("connected") { }
    public string Model { get; init; } = string.Empty;
    public string Serial { get; init; } = string.Empty;
    /// <summary>
    /// Nullable so that a missing battery reading stays distinct from a real zero percent.
    /// </summary>
    public int? Battery { get; init; }
    public string Firmware { get; init; } = string.Empty;
    public CameraCapabilities Capabilities { get; init; } = new CameraCapabilities();
}

/// <summary>Worker → app: session torn down (user, camera unplug, or fatal error).</summary>
public sealed record DisconnectedEvent : IpcEvent
{
    public DisconnectedEvent() : base("disconnected") { }
    public string Reason { get; init; } = string.Empty;
}

/// <summary>
/// Worker → app: the MMF live-view channel is ready. Terminal event of
/// <see cref="StartLiveViewCommand"/>.
/// </summary>
public sealed record LiveViewStartedEvent : IpcEvent
{
    public LiveViewStartedEvent() : base("liveViewStarted") { }
    /// <summary>
    /// Name of the memory-mapped file the app opens to read preview frames; Width and Height give
    /// the frame size in pixels.
    /// </summary>
    public string MmfName { get; init; } = string.Empty;
    public int Width { get; init; }
    public int Height { get; init; }
}

/// <summary>
/// Worker → app: a shot finished; its full-res JPEG is in the staging dir.
/// Terminal event of <see cref="CaptureCommand"/>.
/// </summary>
public sealed record CaptureCompleteEvent : IpcEvent
{
    public CaptureCompleteEvent() : base("captureComplete") { }
    public string SessionId { get; init; } = string.Empty;
    public int ShotIndex { get; init; }
    /// <summary>Absolute path of the captured JPEG.</summary>
    public string StagingPath { get; init; } = string.Empty;
    public DateTimeOffset ShutterAt { get; init; }
}

/// <summary>
/// Worker → app, streamed while a burst runs: the shutter fired for one shot.
/// </summary>
public sealed record ShutterPressedEvent : IpcEvent
{
    public ShutterPressedEvent() : base("shutterPressed") { }
    public string SessionId { get; init; } = string.Empty;
    public int ShotIndex { get; init; }
    /// <summary>
    /// Reports when the shutter fires for this shot, so a burst sends one of these per ShotIndex
    /// before its terminal event.
    /// </summary>
    public DateTimeOffset FiresAt { get; init; }
}

/// <summary>
/// Worker → app: a shot could not be captured.
/// </summary>
public sealed record CaptureFailedEvent : IpcEvent
{
    public CaptureFailedEvent() : base("captureFailed") { }
    public string SessionId { get; init; } = string.Empty;
    public int ShotIndex { get; init; }
    public string Code { get; init; } = string.Empty;
    /// <summary>
    /// Tells the app whether the same shot may be attempted again; Code identifies the failure.
    /// </summary>
    public bool Retryable { get; init; }
}

/// <summary>
/// Worker → app: all shots of a multi-frame burst are staged. Terminal event of
/// <see cref="BurstCommand"/> — <see cref="Frames"/> are absolute paths in firing order.
/// </summary>
public sealed record BurstCompleteEvent : IpcEvent
{
    public BurstCompleteEvent() : base("burstComplete") { }
    public string SessionId { get; init; } = string.Empty;
    /// <summary>
    /// Order matters: index i is the i-th frame fired, so the app must not re-sort this list.
    /// </summary>
    public IReadOnlyList<string> Frames { get; init; } = Array.Empty<string>();
    public double Fps { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
}
