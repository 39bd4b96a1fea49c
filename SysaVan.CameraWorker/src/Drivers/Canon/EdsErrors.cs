using SysaVan.CameraWorker.Drivers.Canon.Native;

namespace SysaVan.CameraWorker.Drivers.Canon;

/// <summary>How a call did what it did, normalised to the driver's vocabulary.</summary>
internal enum EdsOutcome
{
    Ok,

    /// <summary>The camera was busy — tell the user, don't tear anything down. `DeviceBusy` / `PtpDeviceBusy`.</summary>
    Busy,

    /// <summary>The camera isn't ready yet — `NotReady`. Reported with the same code as <see cref="Busy"/>.</summary>
    NotReady,

    /// <summary>
    /// The camera's gone. `DeviceNotFound` / `Disconnected` / `SessionNotOpen` / `InvalidHandle`
    /// / `DeviceInvalid` / `UsbBusError`.
    /// </summary>
    Gone,

    /// <summary>Something else holds the camera — `PortInUse`.</summary>
    InUse,

    /// <summary>No card, or an unusable one. `NoCard` / `CardProblem` / `CardLocked`.</summary>
    NoCard,

    /// <summary>Autofocus couldn't lock.</summary>
    FocusFailed,

    /// <summary>The body doesn't implement what we asked of it — `NotSupported` / `PropertyNotSupported` / `PropertiesUnavailable` / `PropertiesNotLoaded` / `InvalidParameter`.</summary>
    Unsupported,

    /// <summary>Anything else.</summary>
    Failed,
}

internal readonly record struct EdsVerdict(EdsOutcome Outcome, string? Code)

{
    public EdsOutcome Outcome { get; init; } = Outcome;

    public string? Code { get; init; } = Code;
}

/// <summary>
/// Turning EDSDK's error codes into something the driver can act on. Kept out of the driver class so
/// it's a pure function that can be tested without a camera.
/// </summary>
internal static class EdsErrors
{
    /// <summary>
    /// Only Ok has a null Code. Every failure carries a non-null protocol code.
    /// </summary>
    private static readonly EdsVerdict _ok = new(EdsOutcome.Ok, Code: null);

    /// <summary>
    /// These verdicts are shared, immutable instances, so the lookup allocates nothing.
    /// </summary>
    private static readonly EdsVerdict _busy = new(EdsOutcome.Busy, "busy");

    /// <summary>
    /// NotReady keeps its own outcome but shares the "busy" protocol code, so clients can't tell
    /// the two apart. Only the driver can.
    /// </summary>
    private static readonly EdsVerdict _notReady = new(EdsOutcome.NotReady, "busy");

    private static readonly EdsVerdict _gone = new(EdsOutcome.Gone, "notConnected");

    private static readonly EdsVerdict _inUse = new(EdsOutcome.InUse, "cameraInUse");

    private static readonly EdsVerdict _noCard = new(EdsOutcome.NoCard, "noCard");

    private static readonly EdsVerdict _focusFailed = new(EdsOutcome.FocusFailed, "focusFailed");

    private static readonly EdsVerdict _unsupported = new(EdsOutcome.Unsupported, "unsupported");

    private static readonly EdsVerdict _failed = new(EdsOutcome.Failed, "driverError");

    /// <summary>The driver's protocol error `Code` for a failed call.</summary>
    public static EdsVerdict Of(EdsResult result) => result switch
    {
        EdsResult.Ok => _ok,

        EdsResult.DeviceBusy => _busy,

        EdsResult.PtpDeviceBusy => _busy,

        EdsResult.NotReady => _notReady,

        EdsResult.DeviceNotFound => _gone,

        EdsResult.Disconnected => _gone,

        EdsResult.SessionNotOpen => _gone,

        EdsResult.InvalidHandle => _gone,

        EdsResult.DeviceInvalid => _gone,

        EdsResult.UsbBusError => _gone,

        EdsResult.PortInUse => _inUse,

        EdsResult.NoCard => _noCard,

        EdsResult.CardProblem => _noCard,

        EdsResult.CardLocked => _noCard,

        EdsResult.FocusFailed => _focusFailed,

        EdsResult.NotSupported => _unsupported,

        EdsResult.PropertyNotSupported => _unsupported,

        EdsResult.PropertiesUnavailable => _unsupported,

        EdsResult.PropertiesNotLoaded => _unsupported,

        EdsResult.InvalidParameter => _unsupported,

        _ => _failed,
    };

    /// <summary>A log line for a result — named where it's a known one, and said in hex either way.</summary>
    public static string Name(EdsResult result) => Enum.IsDefined(result)
        ? $"{result} (0x{(uint)result:X})"
        : $"0x{(uint)result:X}";
}
