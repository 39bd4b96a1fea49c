using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Services.Capture.Flow;

namespace SysaVan.Booth.Services.Capture;

/// <summary>
/// Keeps the camera's live settings equal to its stored profile: each new ready report of a
/// camera puts its profile back on it, unless a guest session is running.
/// </summary>
internal sealed class CameraProfiles : IHostedService
{
    private readonly ICameraControl _camera;
    private readonly ISettingsStore _settings;
    private readonly FlowRunner _runner;
    private readonly ILogger<CameraProfiles> _log;
    private readonly EventHandler _handler;

    // The camera the settings are known to reflect: applying one produces no new report,
    // so the marker is what keeps a changed report change-only.
    private CameraIdentity? _applied;

    // The camera whose holding has been logged, so one stretch of waiting logs once.
    private CameraIdentity? _held;

    // Checks run one at a time in order, off the reporting call.
    private readonly object _queueGate = new();
    /// <summary>
    /// Each check chains onto the last, so two applies never overlap on the camera.
    /// </summary>
    private Task _queue = Task.CompletedTask;
    private bool _stopped;

    public CameraProfiles(ICameraControl camera, ISettingsStore settings, FlowRunner runner,
        ILogger<CameraProfiles> log)
    {
        _camera = camera;
        _settings = settings;
        _runner = runner;
        _log = log;
        // Kept in a field so StopAsync unsubscribes the same delegate it added.
        _handler = (_, _) => Enqueue();
    }

    /// <summary>
    /// The queued check that lands after everything queued now.
    /// </summary>
    internal Task Settled
    {
        get
        {
            lock (_queueGate)
            {
                return _queue;
            }
        }
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _camera.StatusChanged += _handler;
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _camera.StatusChanged -= _handler;
        lock (_queueGate)
        {
            // Under the gate so no check is queued after stop; checks already queued still run.
            _stopped = true;
        }
        return Task.CompletedTask;
    }

    private void Enqueue()
    {
        lock (_queueGate)
        {
            if (_stopped)
            {
                return;
            }
            // Unwrap makes the queue wait for the async check itself, not just its start.
            _queue = _queue.ContinueWith(_ => CheckAsync(),
                CancellationToken.None, TaskContinuationOptions.DenyChildAttach, TaskScheduler.Default).Unwrap();
        }
    }

    private async Task CheckAsync()
    {
        try
        {
            var status = _camera.Status;
            if (status is null || status.State != CameraState.Ready || status.Camera is not { } cameraReady
                || ReferenceEquals(cameraReady, _applied))
            {
                return;
            }

            // A running guest session keeps the settings it began with; the profile lands
            // once no session runs.
            if (_runner.Session is not null)
            {
                // Logs once per identity while held; the next status report retries.
                if (!ReferenceEquals(cameraReady, _held))
                {
                    _held = cameraReady;
                    _log.LogInformation("Capture: the camera profile for {Model} waits until no guest session is running",
                        cameraReady.Model);
                }
                return;
            }
            // Marked before applying, so a failed or partial apply is not retried for the same
            // camera.
            _applied = cameraReady;
            await ApplyAsync(cameraReady).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Every failure is logged here, so the queue never faults and later checks still run.
            _log.LogError(ex, "Capture: couldn't put the camera's profile back");
        }
    }

    private async Task ApplyAsync(CameraIdentity camera)
    {
        var settings = await _settings.LoadAsync().ConfigureAwait(false);
        await CameraProfileApply.ApplyAsync(_camera, settings.Camera.For(camera.Model), camera.Model, _log)
            .ConfigureAwait(false);
    }
}
