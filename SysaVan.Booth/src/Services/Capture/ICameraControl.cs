using SysaVan.CameraWorker.Ipc;

namespace SysaVan.Booth.Services.Capture;

/// <summary>The camera as the rest of the booth sees it; <see cref="CameraControlSignal"/> is the one implementation.</summary>
public interface ICameraControl
{
    CameraStatus Status { get; }

    event EventHandler? StatusChanged;

    event EventHandler<CameraShutter>? ShutterFires;

    event EventHandler<CameraRecordingStarted>? RecordingStarted;

    void Start();

    Task StopAsync(CancellationToken cancellationToken = default);

    void StartLiveView();

    void StopLiveView();

    void Focus();

    // 300 ms is the worker's own pre-trigger when a command leaves it unset.
    Task<CameraCaptureResult> CaptureAsync(string sessionId, int shotIndex, int preTriggerMs = 300, CancellationToken cancellationToken = default);

    Task<CameraBurstResult> BurstAsync(string sessionId, int durationMs, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<CameraProperty>> GetPropertiesAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<CameraProperty>> SetPropertyAsync(string name, string value, CancellationToken cancellationToken = default);

    Task<CameraEvfCaps> GetEvfCapsAsync(CancellationToken cancellationToken = default);

    Task<CameraEvfState> SetEvfZoomAsync(int zoom, CancellationToken cancellationToken = default);

    Task<CameraEvfState> SetEvfZoomPositionAsync(int x, int y, CancellationToken cancellationToken = default);

    Task<CameraEvfState> GetEvfStateAsync(CancellationToken cancellationToken = default);

    Task<CameraPrepareResult> PrepareMovieAsync(string sessionId, string purpose, IReadOnlyDictionary<string, string>? values, CancellationToken cancellationToken = default);

    Task<CameraClipResult> RecordAsync(string sessionId, int maxMs, CancellationToken cancellationToken = default);

    void StopRecord(string sessionId);

    Task<bool> EndMovieAsync(CancellationToken cancellationToken = default);
}
