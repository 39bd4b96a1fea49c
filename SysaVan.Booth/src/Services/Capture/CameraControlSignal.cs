/*
 * Routes every camera call and event through one swappable supervisor reference, so UI code can
 * hold a single object while supervisors come and go. Attach installs a supervisor and subscribes
 * forwarding handlers; Detach removes it and unsubscribes them. Each member reads the field once
 * with Volatile.Read and calls on that snapshot, so a Detach running at the same moment cannot
 * null it between the check and the call. With nothing attached, each member falls back as the
 * null-coalescing branch shows.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SysaVan.CameraWorker.Ipc;

namespace SysaVan.Booth.Services.Capture;
/// <summary>
/// The app-lifetime camera surface: a stable object the shells resolve once and hold,
/// bound to whichever <see cref="CameraSupervisor"/> is attached - none before the
/// stage's on-demand start. Calls with nothing attached answer in kind rather than
/// throwing into UI code: Stop completes, Status reads Idle, the getters fault with
/// code notReady. Events forward the supervisor's, so a window registered before the
/// stage starts keeps its handlers once a supervisor attaches.
/// </summary>
public sealed class CameraControlSignal : ICameraControl
{
    /// <summary>
    /// Null until Attach. It is written only through Interlocked in Attach and Detach, and read
    /// through Volatile.Read everywhere else.
    /// </summary>
    private CameraSupervisor? _supervisor;

    public CameraStatus Status => Volatile.Read(ref _supervisor)?.Status ?? CameraStatus.Idle;

    public event EventHandler? StatusChanged;

    public event EventHandler<CameraShutter>? ShutterFires;

    public event EventHandler<CameraRecordingStarted>? RecordingStarted;

    /// <summary>
    /// Counts attachment, not subscribers to the public events: 1 while a supervisor is attached,
    /// otherwise 0.
    /// </summary>
    internal int HandlerCount => Volatile.Read(ref _supervisor) is not null ? 1 : 0;

    public void Start()
    {
        Volatile.Read(ref _supervisor)?.StartCamera();
    }

    public Task StopAsync(CancellationToken cancellationToken = default(CancellationToken))
    {
        // With no supervisor the stop is treated as already done and completes at once.
        return Volatile.Read(ref _supervisor)?.StopCameraAsync(cancellationToken) ?? Task.CompletedTask;
    }

    public void StartLiveView()
    {
        Volatile.Read(ref _supervisor)?.StartLiveView();
    }

    public void StopLiveView()
    {
        Volatile.Read(ref _supervisor)?.StopLiveView();
    }

    public void Focus()
    {
        Volatile.Read(ref _supervisor)?.Focus();
    }

    public Task<CameraCaptureResult> CaptureAsync(string sessionId, int shotIndex, int preTriggerMs, CancellationToken cancellationToken = default(CancellationToken))
    {
        // With no supervisor the capture resolves to a notReady, non-retryable failure result
        // instead of faulting, so callers branch on Succeeded as they would for a worker refusal.
        return Volatile.Read(ref _supervisor)?.CaptureAsync(sessionId, shotIndex, preTriggerMs, cancellationToken) ?? Task.FromResult(CameraCaptureResult.Failed("notReady", retryable: false));
    }

    public Task<CameraBurstResult> BurstAsync(string sessionId, int durationMs, CancellationToken cancellationToken = default(CancellationToken))
    {
        return Volatile.Read(ref _supervisor)?.BurstAsync(sessionId, durationMs, cancellationToken) ?? Task.FromResult(CameraBurstResult.Failed("notReady", retryable: false));
    }

    public Task<IReadOnlyList<CameraProperty>> GetPropertiesAsync(CancellationToken cancellationToken = default(CancellationToken))
    {
        // The getters return a faulted task rather than throwing synchronously, so the
        // CameraCommandException with code notReady surfaces only when the caller awaits.
        return Volatile.Read(ref _supervisor)?.GetPropertiesAsync(cancellationToken) ?? Task.FromException<IReadOnlyList<CameraProperty>>(NotRunning());
    }

    public Task<IReadOnlyList<CameraProperty>> SetPropertyAsync(string name, string value, CancellationToken cancellationToken = default(CancellationToken))
    {
        return Volatile.Read(ref _supervisor)?.SetPropertyAsync(name, value, cancellationToken) ?? Task.FromException<IReadOnlyList<CameraProperty>>(NotRunning());
    }

    public Task<CameraEvfCaps> GetEvfCapsAsync(CancellationToken cancellationToken = default(CancellationToken))
    {
        return Volatile.Read(ref _supervisor)?.GetEvfCapsAsync(cancellationToken) ?? Task.FromException<CameraEvfCaps>(NotRunning());
    }

    public Task<CameraEvfState> SetEvfZoomAsync(int zoom, CancellationToken cancellationToken = default(CancellationToken))
    {
        return Volatile.Read(ref _supervisor)?.SetEvfZoomAsync(zoom, cancellationToken) ?? Task.FromException<CameraEvfState>(NotRunning());
    }

    public Task<CameraEvfState> SetEvfZoomPositionAsync(int x, int y, CancellationToken cancellationToken = default(CancellationToken))
    {
        return Volatile.Read(ref _supervisor)?.SetEvfZoomPositionAsync(x, y, cancellationToken) ?? Task.FromException<CameraEvfState>(NotRunning());
    }

    public Task<CameraEvfState> GetEvfStateAsync(CancellationToken cancellationToken = default(CancellationToken))
    {
        return Volatile.Read(ref _supervisor)?.GetEvfStateAsync(cancellationToken) ?? Task.FromException<CameraEvfState>(NotRunning());
    }

    public Task<CameraPrepareResult> PrepareMovieAsync(string sessionId, string purpose, IReadOnlyDictionary<string, string>? values, CancellationToken cancellationToken = default(CancellationToken))
    {
        return Volatile.Read(ref _supervisor)?.PrepareMovieAsync(sessionId, purpose, values, cancellationToken) ?? Task.FromResult(CameraPrepareResult.Failed("notReady", retryable: false));
    }

    public Task<CameraClipResult> RecordAsync(string sessionId, int maxMs, CancellationToken cancellationToken = default(CancellationToken))
    {
        return Volatile.Read(ref _supervisor)?.RecordAsync(sessionId, maxMs, cancellationToken) ?? Task.FromResult(CameraClipResult.Failed("notReady", retryable: false));
    }

    public void StopRecord(string sessionId)
    {
        Volatile.Read(ref _supervisor)?.StopRecord(sessionId);
    }

    public Task<bool> EndMovieAsync(CancellationToken cancellationToken = default(CancellationToken))
    {
        // Reports true with nothing attached, since there is no movie to end.
        return Volatile.Read(ref _supervisor)?.EndMovieAsync(cancellationToken) ?? Task.FromResult(result: true);
    }

    internal void Attach(CameraSupervisor supervisor)
    {
        ArgumentNullException.ThrowIfNull(supervisor);
        // Installs the supervisor only if the field is null. A second Attach throws and leaves the
        // first supervisor attached, so handlers are never subscribed twice.
        if (Interlocked.CompareExchange(ref _supervisor, supervisor, null) is not null)
        {
            throw new InvalidOperationException("A camera supervisor is already attached");
        }
        // Subscription happens after the swap, so events the supervisor raises between the
        // exchange and these lines are not forwarded.
        supervisor.StatusChanged += OnSupervisorStatusChanged;
        supervisor.ShutterFires += OnSupervisorShutterFires;
        supervisor.RecordingStarted += OnSupervisorRecordingStarted;
    }

    internal void Detach(CameraSupervisor supervisor)
    {
        ArgumentNullException.ThrowIfNull(supervisor);
        // Clears the field only if it still holds this same supervisor. Detaching a different or
        // already-detached supervisor is a no-op that leaves the current handlers in place.
        if (ReferenceEquals(Interlocked.CompareExchange(ref _supervisor, null, supervisor), supervisor))
        {
            supervisor.StatusChanged -= OnSupervisorStatusChanged;
            supervisor.ShutterFires -= OnSupervisorShutterFires;
            supervisor.RecordingStarted -= OnSupervisorRecordingStarted;
        }
    }

    private void OnSupervisorStatusChanged(object? sender, EventArgs e)
    {
        // Re-raised with this object as sender, so subscribers see the stable surface rather than
        // the supervisor. The same holds for the two handlers below.
        StatusChanged?.Invoke(this, e);
    }

    private void OnSupervisorShutterFires(object? sender, CameraShutter e)
    {
        ShutterFires?.Invoke(this, e);
    }

    private void OnSupervisorRecordingStarted(object? sender, CameraRecordingStarted e)
    {
        RecordingStarted?.Invoke(this, e);
    }

    private static CameraCommandException NotRunning()
    {
        // Builds a new exception on each call, so each faulted task carries its own instance.
        return new CameraCommandException("notReady", "The camera service isn't running");
    }
}
