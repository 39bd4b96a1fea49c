/*
 * Stands in for a camera driver when camera support can't run, answering every call with a fixed
 * result instead of touching hardware. Listing succeeds with no cameras, Pump and Dispose do
 * nothing, Disconnect and StopLiveView succeed, Connect fails with "driverMissing", and every
 * other call fails with "notConnected". Each failure carries MissingMessage. No state is kept, so
 * calls can come in any order and repeat freely.
 */
using SysaVan.CameraWorker.Ipc;

namespace SysaVan.CameraWorker.Drivers;

/// <summary>
/// The camera driver of a copy that can't drive a camera. It satisfies the same
/// contract and every method answers the same failure — the message never mentions
/// EDSDK or DLLs, because the kiosk shows it to a customer as is.
/// </summary>
internal sealed class UnavailableCameraDriver : ICameraDriver
{
    public const string MissingMessage = "Camera support isn't installed on this PC";

#pragma warning disable CS0067 // members of the contract this driver never raises
    /// <summary>
    /// None of these events is ever raised, so a caller waiting on one, such as Captured after
    /// Capture, gets nothing; the returned failure is the only answer.
    /// </summary>
    public event EventHandler<ConnectedEvent>? Connected;
    public event EventHandler<DisconnectedEvent>? Disconnected;
    public event EventHandler<ShutterPressedEvent>? ShutterPressed;
    public event EventHandler<CaptureCompleteEvent>? Captured;
    public event EventHandler<CaptureFailedEvent>? CaptureFailed;
    public event EventHandler<BurstCompleteEvent>? BurstComplete;
    public event EventHandler<CaptureFailedEvent>? BurstFailed;
    public event EventHandler<WarningEvent>? Warning;
    public event EventHandler<MovieStateEvent>? MovieStateChanged;
    public event EventHandler<MovieReadyEvent>? MovieReady;
    public event EventHandler<RecordFailedEvent>? PrepareFailed;
    public event EventHandler<RecordStartedEvent>? RecordStarted;
    public event EventHandler<ClipReadyEvent>? ClipReady;
    public event EventHandler<RecordFailedEvent>? RecordFailed;
    public event EventHandler<MovieStateEvent>? MovieEnded;
#pragma warning restore CS0067

    /// <summary>
    /// Nothing to poll, so the pump loop can call this on every pass at no cost.
    /// </summary>
    public void Pump()
    {
    }

    /// <summary>
    /// An empty success rather than a failure, so listing reports no cameras and Connect is the
    /// first call to report the missing support.
    /// </summary>
    public DriverResult<IReadOnlyList<CameraInfo>> ListCameras()
        => DriverResult<IReadOnlyList<CameraInfo>>.Success(Array.Empty<CameraInfo>());

    /// <summary>
    /// The only method that uses "driverMissing"; every other failing method reports
    /// "notConnected".
    /// </summary>
    public DriverResult<ConnectedEvent> Connect(string cameraId)
        => DriverResult<ConnectedEvent>.Fail("driverMissing", MissingMessage);

    /// <summary>
    /// There is nothing to release, so teardown succeeds and cleanup paths don't have to handle an
    /// error here.
    /// </summary>
    public DriverResult Disconnect() => DriverResult.Ok;

    public DriverResult<LiveViewStartedEvent> StartLiveView()
        => DriverResult<LiveViewStartedEvent>.Fail("notConnected", MissingMessage);

    public DriverResult StopLiveView() => DriverResult.Ok;

    public DriverResult Focus() => DriverResult.Fail("notConnected", MissingMessage);

    public DriverResult Capture(string sessionId, int shotIndex, int preTriggerMs)
        => DriverResult.Fail("notConnected", MissingMessage);

    public DriverResult Burst(string sessionId, int durationMs)
        => DriverResult.Fail("notConnected", MissingMessage);

    public DriverResult<IReadOnlyList<CameraProperty>> GetProperties()
        => DriverResult<IReadOnlyList<CameraProperty>>.Fail("notConnected", MissingMessage);

    public DriverResult SetProperty(string name, string value)
        => DriverResult.Fail("notConnected", MissingMessage);

    public DriverResult<EvfCapsEvent> GetEvfCaps()
        => DriverResult<EvfCapsEvent>.Fail("notConnected", MissingMessage);

    public DriverResult<EvfStateEvent> SetEvfZoom(int zoom)
        => DriverResult<EvfStateEvent>.Fail("notConnected", MissingMessage);

    public DriverResult<EvfStateEvent> SetEvfZoomPosition(int x, int y)
        => DriverResult<EvfStateEvent>.Fail("notConnected", MissingMessage);

    public DriverResult<EvfStateEvent> GetEvfState()
        => DriverResult<EvfStateEvent>.Fail("notConnected", MissingMessage);

    /// <summary>
    /// Fails without reading its arguments, so values may be empty or hold anything.
    /// </summary>
    public DriverResult PrepareMovie(
        string sessionId,
        string purpose,
        IReadOnlyDictionary<string, string> values)
        => DriverResult.Fail("notConnected", MissingMessage);

    public DriverResult Record(string sessionId, int maxMs)
        => DriverResult.Fail("notConnected", MissingMessage);

    public DriverResult StopRecord(string sessionId)
        => DriverResult.Fail("notConnected", MissingMessage);

    public DriverResult EndMovie() => DriverResult.Fail("notConnected", MissingMessage);

    public void Dispose()
    {
    }
}
