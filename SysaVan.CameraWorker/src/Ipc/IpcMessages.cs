using System.Text.Json;
using System.Text.Json.Serialization;

namespace SysaVan.CameraWorker.Ipc;

/// <summary>
/// Worker → host event: engine property list.
/// The worker enumerates whatever its engine reports; the host renders the
/// entries generically.
/// </summary>
public sealed record PropertiesEvent : IpcEvent
{
    /// <summary>
    /// The string passed to the base constructor is the event's type name, which is what the host
    /// uses to tell these messages apart.
    /// </summary>
    public PropertiesEvent() : base("properties") { }

    private readonly IReadOnlyList<CameraProperty> properties = Array.Empty<CameraProperty>();
    /// <summary>
    /// The init accessor stores whatever it is given, including null, so the empty default only
    /// holds when the property is left unset.
    /// </summary>
    public IReadOnlyList<CameraProperty> Properties { get => properties; init => properties = value; }
}

/// <summary>
/// Worker → host event: a non-fatal warning.
/// </summary>
public sealed record WarningEvent : IpcEvent
{
    public WarningEvent() : base("warning") { }

    private readonly string message = string.Empty;
    /// <summary>
    /// Code is an auto-property defaulting to empty, unlike Message, so a warning may be sent
    /// without a code.
    /// </summary>
    public string Code { get; init; } = string.Empty;
    public string Message { get => message; init => message = value; }
}

/// <summary>
/// Worker → host event: a fatal problem with its code.
/// </summary>
public sealed record ErrorEvent : IpcEvent
{
    public ErrorEvent() : base("error") { }

    private readonly string code = string.Empty;
    private readonly string message = string.Empty;
    public string Code { get => code; init => code = value; }
    public string Message { get => message; init => message = value; }
}

/// <summary>
/// Worker → host event: answer to 'ping'. A 'busy' field says what the device
/// is currently doing, and busy_ms how long the current job has been running.
/// </summary>
public sealed record PongEvent : IpcEvent
{
    public PongEvent() : base("pong") { }

    private readonly string? busy;
    private readonly long? busyMs;
    /// <summary>
    /// Both are nullable and left unset by default, so a pong can report an idle device by leaving
    /// them null.
    /// </summary>
    public string? Busy { get => busy; init => busy = value; }
    public long? BusyMs { get => busyMs; init => busyMs = value; }
}

// ---------------- Live View Focus events ----------------
// `evfCaps` reports what the camera supports for Live View Focus, while
// `evfState` reports the current magnifier state and its rectangle.

/// <summary>
/// Worker → host event: the camera's Live View Focus capabilities.
/// JSON: type=evfCaps, zoomSteps, afMode|null, manualFocus|null.
/// </summary>
public sealed record EvfCapsEvent : IpcEvent
{
    public EvfCapsEvent() : base("evfCaps") { }

    /// <summary>
    /// Defaults to an empty list so that an event built without zoom steps reports "no steps"
    /// rather than a null list.
    /// </summary>
    private readonly IReadOnlyList<int> zoomSteps = Array.Empty<int>();
    private readonly int? afMode;
    private readonly bool? manualFocus;

    /// <summary>Available zoom steps (may be empty).</summary>
    public IReadOnlyList<int> ZoomSteps { get => zoomSteps; init => zoomSteps = value; }

    /// <summary>Autofocus mode code; null = not applicable/unknown.</summary>
    public int? AfMode { get => afMode; init => afMode = value; }

    /// <summary>True when manual focus is currently permitted; null = not applicable/unknown.</summary>
    public bool? ManualFocus { get => manualFocus; init => manualFocus = value; }
}

/// <summary>
/// Worker → host event: the last verified magnifier state.
/// Coordinates are in the pixel space defined by
/// <see cref="CoordinateWidth"/>/<see cref="CoordinateHeight"/>.
/// </summary>
public sealed record EvfStateEvent : IpcEvent
{
    public EvfStateEvent() : base("evfState") { }

    /// <summary>
    /// Every field defaults to zero, so a state event sent without coordinate dimensions carries a
    /// 0×0 space and its rectangle cannot be placed on an image.
    /// </summary>
    public int Zoom { get; init; }
    public int RectX { get; init; }
    public int RectY { get; init; }
    public int RectWidth { get; init; }
    public int RectHeight { get; init; }
    /// <summary>
    /// The rectangle fields are only meaningful against these two values; the host must scale them
    /// into its own preview size.
    /// </summary>
    public int CoordinateWidth { get; init; }
    public int CoordinateHeight { get; init; }
}

/// <summary>One camera entry in a 'found' event.</summary>
public sealed record CameraInfo
{
    /// <summary>
    /// Id and Model default to empty strings rather than null, so consumers can read them without a
    /// null check when they are left unset.
    /// </summary>
    public string Id { get; init; } = string.Empty;
    public string Model { get; init; } = string.Empty;
}

/// <summary>
/// The 'capabilities' event payload: which features the connected camera
/// supports, plus the names of its properties.
/// </summary>
public sealed record CameraCapabilities
{
    public bool LiveView { get; init; }
    public bool PreTrigger { get; init; }
    public bool Burst { get; init; }
    public bool Movie { get; init; }
    /// <summary>
    /// Holds property names only; values and allowed settings are sent separately in a properties
    /// event.
    /// </summary>
    private readonly IReadOnlyList<string> properties = Array.Empty<string>();
    public IReadOnlyList<string> Properties { get => properties; init => properties = value; }
}

/// <summary>
/// One engine property entry: `name` is the engine's property name, `value`
/// its current value as text, `allowed` its advertised settable values in the
/// same rendering (empty = none advertised).
/// </summary>
public sealed record CameraProperty
{
    public string Name { get; init; } = string.Empty;
    public string Value { get; init; } = string.Empty;
    private readonly IReadOnlyList<string> allowed = Array.Empty<string>();
    public IReadOnlyList<string> Allowed { get => allowed; init => allowed = value; }
}
