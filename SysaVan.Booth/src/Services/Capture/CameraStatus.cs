using SysaVan.CameraWorker.Ipc;

namespace SysaVan.Booth.Services.Capture;

/// <summary>
/// A snapshot of the camera, produced by <see cref="CameraStatusAggregator"/>
/// (architecture D6 <c>CameraStatus</c>). Every consumer — the panel’s camera
/// dot, the Dashboard chip, Settings → Camera — observes THIS record only and
/// never branches on the individual worker events, which are the aggregator’s
/// private input (D6.3).
///
/// IMMUTABLE, like every D8 contract: the aggregator publishes a NEW record and
/// consumers re-assign — a consumer that wants to change THIS instance is a bug
/// (D8.1, R3). Immutability is what lets context T (the worker pump) and context
/// U (the aggregator loop, off the pump) hand snapshots to WPF without sharing a
/// record someone is still reading — the alternative to a lock or a
/// <c>Dispatcher</c> round trip inside the event handlers (D11, D11.2).
/// </summary>
/// <remarks>
/// D8.1 closed set — six fields. <c>Problem</c> is an
/// OPERATOR sentence (D17.2); <c>MovieProblem</c> overlaps it (D6.3, R7 — "Camera
/// error"), kept independently. Reopening the record for another field is the
/// guard (D8, R3).
/// </remarks>
public sealed record CameraStatus(
    // `HasAttentionAlert` and `StatusChipKind` are derived from `Problem`
    // (architecture §D17.2, §D21) — see `CameraStatusPresentation`.
    CameraState State, CameraIdentity? Camera = null,
    LiveViewSource? LiveView = null, string? Problem = null,
    CameraMovieState? Movie = null)
{
    /// <summary>The movie-recording problem, kept apart from <c>Problem</c>.</summary>
    public string? MovieProblem { get; init; }

    /// <summary>
    /// Nothing is connected. NOT the default record representation because the
    /// aggregator must start at the no-camera state by name, and so the next
    /// consumer to read it before any worker event has arrived sees an idle camera
    /// rather than a null to defend against (D8.3: "publishes `CameraStatus.Idle`
    /// at startup, so reading it before first connect is well-defined").
    /// </summary>
    public static readonly CameraStatus Idle = new(CameraState.Idle, null, null);
}

/// <summary>
/// What the connected camera is, for the UI that names it — the one place a
/// CONCRETE <see cref="CameraCapabilities"/> is allowed (D8.3 confines it to the
/// aggregator and its tests; every other consumer observes the record).
/// </summary>
public sealed record CameraIdentity(
    string Model, string Serial, int? Battery, string Firmware,
    CameraCapabilities Capabilities)
{
    /// <summary>The Canon identity, read once (D8.3). A convenience, not a second
    /// normalisation rule — the worker already sends <c>null</c> for "not reported",
    /// not 255/0xFF/"0" (<c>Protocol.cs</c>).</summary>
    internal static CameraIdentity From(ConnectedEvent connected) =>
        new(connected.Model, connected.Serial, connected.Battery,
            connected.Firmware, connected.Capabilities);
}

/// <summary>
/// Where a surface should render the camera’s live-view frames. The capture owner
/// creates the MMF for its session (D5.4) and holds the handle; only the NAME and
/// the FRAME SIZE cross this boundary, because a surface needs a stable memory-
/// mapped file, a stride, and a format (D5.1: 640x480 BGR). The design-editor
/// background is the second consumer and needs the SAME source.
/// </summary>
public sealed record LiveViewSource(string MmfName, int Width, int Height);
