using SysaVan.Booth.Models;
using SysaVan.Booth.Services.EventSession;
using SysaVan.Booth.Services.Sync;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace SysaVan.Booth.Services.Capture;

/// <summary>
/// Starts the camera the moment an event session goes live, and feeds it the pending takes,
/// when the live event IS a Capture event. And stops it again on any other live event —
/// Share, no event at all, an offline-shoot tentative event.
///
/// It watches IEventSessionService.StateChanged, the booth's one "the shown event changed ->
/// apply" door, guarded by the single-slot work queue so two passes cannot interleave: a pass
/// only starts once the one before it has finished. The event refresh signal rides the same
/// queue, so a refreshed event comes live without a restart.
///
/// The decision is the synced manifest's event type: unsynced -> off until the sync lands,
/// Capture -> run, anything else -> off. An unsynced Capture event goes live the moment its
/// sync lands — the next pass re-checks it.
///
/// And at each Capture start it sweeps the staging area, since a crashed or torn-down run
/// leaves its files behind.
/// </summary>
internal sealed class CaptureEventCamera : IHostedService
{
    private readonly IEventSessionService _session;
    private readonly IEffectiveEventType _eventType;
    private readonly ICameraControl _camera;
    private readonly CaptureStatus _status;
    private readonly ICaptureOutputWriter _outputs;
    private readonly CaptureStaging _staging;
    private readonly ILogger<CaptureEventCamera> _log;
    private readonly EventRefreshSignal? _refreshed;
    private bool _stopped;
    private EventHandler? _handler;
    private Action<EventRefreshApplied>? _refreshedHandler;

    // ---- Back state ----

    /// <summary>
    /// The decision the camera last reached and the event it ran — null means the camera
    /// stopped at the last pass. Deliberately not derived from CaptureStatus: any other thread
    /// can move that state, so it cannot be trusted to mean "the camera already runs this".
    /// </summary>
    private Run? _decided;

    /// <summary>
    /// The live event was decided, but its manifest was not on disk at the decision —
    /// the sync lands a moment later and a later pass re-checks it.
    /// </summary>
    private bool _typeUnknown;

    /// <summary>
    /// The running pass's slot — the single-slot work queue.
    /// Every pass chains onto the one before it, so the camera never sees two passes at once,
    /// however fast the session changes repeat, and the settled event is whatever the shown
    /// event is at the end.
    /// </summary>
    private readonly object _queueGate = new();
    private Task _queue = Task.CompletedTask;

    public CaptureEventCamera(
        IEventSessionService session,
        IEffectiveEventType eventType,
        ICameraControl camera,
        CaptureStatus status,
        ICaptureOutputWriter outputs,
        CaptureStaging staging,
        ILogger<CaptureEventCamera> log,
        EventRefreshSignal? refreshed = null)
    {
        _session = session;
        _eventType = eventType;
        _camera = camera;
        _status = status;
        _outputs = outputs;
        _staging = staging;
        _log = log;
        _refreshed = refreshed;
    }

    /// <summary>
    /// The newest pass's outcome — lets a caller wait out the queued passes.
    /// </summary>
    internal Task Settled
    {
        get { lock (_queueGate) { return _queue; } }
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Each session change queues its own pass; the handler is kept so StopAsync can detach the
        // exact same delegate.
        _handler = (_, _) => Enqueue();
        _session.StateChanged += _handler;

        // A refresh can re-show the event without the session's StateChanged firing, so the
        // refresh's own signal queues a pass too, behind any pass the session event raised.
        if (_refreshed is not null)
        {
            _refreshedHandler = _ => Enqueue();
            _refreshed.Applied += _refreshedHandler;
        }

        // The boot pass: the event already shown at startup.
        Enqueue();
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Detach first: no pass starts while the host tears down.
        var handler = Interlocked.Exchange(ref _handler, null);
        if (handler is not null) _session.StateChanged -= handler;
        var refreshedHandler = Interlocked.Exchange(ref _refreshedHandler, null);
        if (refreshedHandler is not null && _refreshed is not null) _refreshed.Applied -= refreshedHandler;

        // A pass starts a camera itself, so a pass still running must be drained first or the
        // camera stopped below could be started again AFTER it. Once _stopped is set, nothing
        // new is queued.
        Task pass;
        lock (_queueGate)
        {
            _stopped = true;
            pass = _queue;
        }
        // The cancellation token only cuts the wait short; the pass itself keeps running and could
        // still start the camera after the stop below.
        try { await pass.WaitAsync(cancellationToken).ConfigureAwait(false); }
        catch (OperationCanceledException) { }

        try { await StopCameraAsync(cancellationToken).ConfigureAwait(false); }
        catch (Exception ex) { _log.LogWarning(ex, "Capture: couldn't stop the camera at exit"); }
    }

    // ---- The pass ----

    /// <summary>
    /// Queues a pass behind the ones already queued. After StopAsync a late signal queues
    /// nothing — an unobserved pass could start the camera after teardown's own stop.
    /// </summary>
    private void Enqueue()
    {
        lock (_queueGate)
        {
            if (_stopped) return;
            // Chaining on the previous task with Unwrap makes the slot complete only when
            // ApplyAsync's inner work does, so passes never overlap. ApplyAsync catches its own
            // exceptions, so a failed pass never faults the chain for the ones behind it.
            _queue = _queue.ContinueWith(_ => ApplyAsync(),
                CancellationToken.None, TaskContinuationOptions.DenyChildAttach, TaskScheduler.Default).Unwrap();
        }
    }

    private async Task ApplyAsync()
    {
        try
        {
            var eventId = _session.CurrentEventId;
            var watchFolder = _session.CurrentWatchFolder;

            // Offline-shoot tentative events have a watch folder but no usable event id — the
            // run needs the id, so they run no camera until the sync archives them. A cleared
            // state (nothing shown) yields no run either: the camera stops and the decision
            // records that.
            Run? run = string.IsNullOrEmpty(eventId) || !string.IsNullOrEmpty(_session.CurrentOfflineEventName)
                ? null
                : new Run(eventId, _session.CurrentRunSessionId);

            // The same event in the same run as the last pass: nothing to redo, unless its
            // type was still unknown. A run change always re-reads the synced event snapshot,
            // even when the booth returns to an event id, because the manifest may have changed.
            if (run == _decided)
            {
                // Decided before its manifest was on disk. Re-check just the file —
                // no stop, no rebuild: when the sync lands this turns starting.
                if (_typeUnknown && run is { } waiting
                    && await _eventType.OfSyncedAsync(waiting.EventId).ConfigureAwait(false) is { } syncedType)
                {
                    _typeUnknown = false;
                    _log.LogInformation("Capture: event {EventId} resumed before its sync; the sync landed", waiting.EventId);
                    await StartIfCaptureAsync(waiting, syncedType, watchFolder).ConfigureAwait(false);
                }
                return;
            }

            // Stop whatever runs (a different event, or another run, or no event), THEN
            // make the decision. The stop's own awaited join is a suspension point: another
            // thread can move CaptureStatus while it waits, so the decision is kept in
            // _decided, this type's own record of the truth.
            await StopCameraAsync(CancellationToken.None).ConfigureAwait(false);
            // The decision is recorded before the type lookup, so a pass that finds no manifest
            // still counts the event as decided and the next pass takes the re-check branch
            // instead of stopping again.
            _decided = run;
            _typeUnknown = false;
            // A null run ends the pass with the camera stopped and null recorded as the decision.
            if (run is not { } started) return;

            var eventType = await _eventType.OfSyncedAsync(started.EventId).ConfigureAwait(false);
            if (eventType is null)
            {
                // Without this flag the next pass for the same run would return early and the
                // camera would never start once the sync lands.
                _typeUnknown = true;
                _log.LogInformation("Capture: event {EventId} has no synced manifest yet; the camera waits for its sync", started.EventId);
                return;
            }
            await StartIfCaptureAsync(started, eventType.Value, watchFolder).ConfigureAwait(false);
        }
        catch (Exception ex) { _log.LogError(ex, "Capture: couldn't follow the event session's change"); }
    }

    private async Task StartIfCaptureAsync(Run started, EventType type, string? watchFolder)
    {
        // Any non-Capture type leaves the camera off; the stop already happened earlier in the
        // pass.
        if (type != EventType.Capture)
        {
            _log.LogDebug("Capture: event {EventId} runs as Share; the camera stays off", started.EventId);
            return;
        }
        _log.LogInformation("Capture: event {EventId} runs as Capture; starting the camera", started.EventId);

        // A run is starting for real: remove what a crashed run left behind.
        _staging.Sweep();

        // The camera's own event moves first, while the camera is still stopped, so the
        // running state names the event before any shot arrives.
        _status.SetCameraEvent(started.EventId);
        // Start follows SetCameraEvent so any shot the camera produces finds its event already
        // named.
        _camera.Start();
        await RecoverAsync(started.EventId, watchFolder).ConfigureAwait(false);
    }

    /// <summary>
    /// Feeds the pending takes to the just-started run. Once per event start.
    /// </summary>
    private async Task RecoverAsync(string eventId, string? watchFolder)
    {
        // Without a watch folder there is nowhere to look for pending takes; the camera still
        // runs.
        if (string.IsNullOrEmpty(watchFolder)) return;
        try
        {
            var recovered = await _outputs.RecoverPendingAsync(watchFolder, eventId).ConfigureAwait(false);
            if (recovered > 0)
                _log.LogInformation("Capture: kept {Takes} pending take(s) for event {EventId} after a restart", recovered, eventId);
        }
        catch (Exception ex) { _log.LogError(ex, "Capture: couldn't recover the pending takes in {Folder}", watchFolder); }
    }

    /// <summary>
    /// Off means off: the running state clears with the camera, so a shot can never be
    /// staged for an event the camera is not running.
    /// </summary>
    private async Task StopCameraAsync(CancellationToken cancellationToken)
    {
        var running = _status.CameraEventId;
        // Null means no camera event is recorded, so the stop is skipped; a repeated stop is a
        // no-op.
        if (running is null) return;
        // The running state clears before the awaited stop, so shots arriving during the stop find
        // no event to stage for.
        _status.SetCameraEvent(null);
        _log.LogInformation("Capture: stopping the camera of event {EventId}", running);
        await _camera.StopAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// One decision unit: the event AND its run. _decided must be able to see a new run
    /// (RunSessionId moves even when the event id comes back unchanged), so the run is part
    /// of the decision identity, not only an input to it.
    /// </summary>
    private readonly record struct Run(string EventId, string RunSessionId);
}
