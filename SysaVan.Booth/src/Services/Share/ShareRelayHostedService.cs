using System.Collections.Concurrent;
using System.Threading;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services.Capture.Share;
using SysaVan.Booth.Services.Connectivity;
using SysaVan.Booth.Services.Storage;
using SysaVan.Booth.Services.Upload;
using SysaVan.Booth.Services.Variants;

namespace SysaVan.Booth.Services.Share;

/// <summary>
/// Out-of-process notification relay. SMS/email share rows live in a separate queue and
/// publish through this lane, not through the gated upload engine.
///
/// <list type="number">
/// <item>Tick reads the gate's drain targets (the active event plus carry-over events).
/// Paused/unknown/signed-out ticks send nothing.</item>
/// <item>For each eligible event, <c>waiting_upload</c> rows whose <c>LocalMediaKeys</c> all
/// resolve to a <c>CloudMediaId</c> (or that the capture pass lets advance) flip to
/// <c>queued</c>; rows whose media is permanently gone flip to <c>failed</c>.</item>
/// <item>Due rows are claimed and dispatched up to <c>maxConcurrent</c>
/// in flight (default 2). Each in-flight worker pushes a per-row log scope and
/// disposes it when the POST resolves.</item>
/// <item>Wake on the bus's <c>SubscriptionRecovered</c> / <c>SignInRecovered</c>, on the external
/// wake signal, AND on every observer event that decreases <c>UploadActive</c> (i.e. a photo
/// just finished uploading, so a waiting row may now resolve). Tick cadence is bounded by
/// <see cref="DefaultTickIntervalMilliseconds"/>.</item>
/// </list>
///
/// Idempotency: each share row carries a stable <c>ShareRequestId</c> that is sent with the
/// request so the server can deduplicate.
///
/// Backoff on transient failures: base * 2^(attempts-1), jittered,
/// capped at <see cref="DefaultMaxBackoffSeconds"/>.
/// Retry budget: <see cref="DefaultMaxAttempts"/> attempts (then -> <c>failed</c>).
/// Unauthorized, lapsed subscription and in-progress answers soft re-arm without an attempt.
/// </summary>
public sealed class ShareRelayHostedService : IHostedService, IAsyncDisposable
{
    public const int DefaultMaxConcurrent = 2;
    public const int DefaultMaxAttempts = 5;
    public const double DefaultBaseBackoffSeconds = 2.0;
    public const double DefaultMaxBackoffSeconds = 300.0;
    public const int DefaultTickIntervalMilliseconds = 2000;

    /// <summary>
    /// Soft re-arm delay for rows re-armed without penalty (401 / 402 / in progress / offline).
    /// </summary>
    public static readonly TimeSpan SoftRetryDelay = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Waiting rows scanned per event per tick; the rest are left for a later tick.
    /// </summary>
    public const int DefaultBridgePerTickCap = 50;

    private readonly IShareQueueRepository _shareQueue;
    private readonly IUploadQueueRepository _uploadQueue;
    private readonly IVariantMediaRepository _variantMedia;
    private readonly IDeviceShareApiClient _shareApi;
    private readonly IUploadEngineGate _gate;
    private readonly IUploadQueuePublisher _publisher;
    private readonly IUploadQueueObserver _observer;
    private readonly BoothNotificationBus _bus;
    private readonly ShareRelayWakeSignal _externalWake;
    private readonly IConnectivityProvider? _connectivity;
    private readonly ILogger<ShareRelayHostedService> _log;
    private readonly TimeProvider _time;
    private readonly int _maxConcurrent;
    private readonly int _maxAttempts;
    private readonly TimeSpan _baseBackoff;
    private readonly TimeSpan _maxBackoff;
    private readonly TimeSpan _tickInterval;
    private readonly int _bridgePerTickCap;
    private readonly CaptureShareSender? _captureShares;
    private readonly CancellationTokenSource _stopCts = new();
    private readonly SemaphoreSlim _wakeSignal = new(0);
    private readonly ConcurrentDictionary<long, byte> _inFlightIds = new();

    /// <summary>
    /// Snapshot from the previous observer event. Used to detect <c>UploadActive</c>
    /// decreases (a photo just finished / failed) which may flip a row from
    /// <c>waiting_upload</c> to <c>queued</c> (its last media just reached its queued
    /// resolvable state).
    /// </summary>
    private int _lastSeenUploadActive = int.MaxValue;

    /// <summary>
    /// Last <c>EventId</c> the observer surfaced. The first OnObserverChanged
    /// after an event transition resets <see cref="_lastSeenUploadActive"/> to the
    /// new event's value instead of computing a delta against the stale event —
    /// otherwise an event switch that lowers UploadActive could masquerade as
    /// "upload finished" and force a wrong wake.
    /// </summary>
    private string? _lastSeenEventId;

    private int _inFlight;
    private Task? _runner;
    private bool _recoverySwept;

    public ShareRelayHostedService(
        IShareQueueRepository shareQueue,
        IUploadQueueRepository uploadQueue,
        IVariantMediaRepository variantQueue,
        IDeviceShareApiClient shareApi,
        IUploadEngineGate gate,
        IUploadQueuePublisher publisher,
        IUploadQueueObserver observer,
        BoothNotificationBus bus,
        ShareRelayWakeSignal externalWake,
        IConnectivityProvider connectivity,
        CaptureShareSender captureShares,
        IConfiguration configuration,
        ILogger<ShareRelayHostedService> log,
        TimeProvider time)
        : this(
            shareQueue,
            uploadQueue,
            variantQueue,
            shareApi,
            gate,
            publisher,
            observer,
            bus,
            externalWake,
            log,
            time,
            maxConcurrent: configuration.GetValue<int?>("Share:MaxConcurrent") ?? DefaultMaxConcurrent,
            maxAttempts: configuration.GetValue<int?>("Share:MaxAttempts") ?? DefaultMaxAttempts,
            baseBackoff: TimeSpan.FromSeconds(configuration.GetValue<double?>("Share:BaseBackoffSeconds") ?? DefaultBaseBackoffSeconds),
            maxBackoff: TimeSpan.FromSeconds(configuration.GetValue<double?>("Share:MaxBackoffSeconds") ?? DefaultMaxBackoffSeconds),
            tickInterval: TimeSpan.FromMilliseconds(configuration.GetValue<int?>("Share:TickIntervalMs") ?? DefaultTickIntervalMilliseconds),
            bridgePerTickCap: configuration.GetValue<int?>("Share:BridgePerTickCap") ?? DefaultBridgePerTickCap,
            connectivity: connectivity,
            captureShares: captureShares)
    {
    }

    internal ShareRelayHostedService(
        IShareQueueRepository shareQueue,
        IUploadQueueRepository uploadQueue,
        IVariantMediaRepository variantMedia,
        IDeviceShareApiClient shareApi,
        IUploadEngineGate gate,
        IUploadQueuePublisher publisher,
        IUploadQueueObserver observer,
        BoothNotificationBus bus,
        ShareRelayWakeSignal externalWake,
        ILogger<ShareRelayHostedService> log,
        TimeProvider time,
        int maxConcurrent,
        int maxAttempts,
        TimeSpan baseBackoff,
        TimeSpan maxBackoff,
        TimeSpan tickInterval,
        int bridgePerTickCap,
        IConnectivityProvider? connectivity = null,
        CaptureShareSender? captureShares = null)
    {
        _shareQueue = shareQueue;
        _uploadQueue = uploadQueue;
        _variantMedia = variantMedia;
        _shareApi = shareApi;
        _gate = gate;
        _publisher = publisher;
        _observer = observer;
        _bus = bus;
        _externalWake = externalWake;
        _connectivity = connectivity;
        _captureShares = captureShares;
        _log = log;
        _time = time;
        // Concurrency, attempts and bridge cap are clamped to at least 1. Backoff and tick values
        // are used as given.
        _maxConcurrent = Math.Max(1, maxConcurrent);
        _maxAttempts = Math.Max(1, maxAttempts);
        _baseBackoff = baseBackoff;
        _maxBackoff = maxBackoff;
        _tickInterval = tickInterval;
        _bridgePerTickCap = Math.Max(1, bridgePerTickCap);
    }

    // IHostedService

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // A second StartAsync call is a no-op, so handlers are never subscribed twice.
        if (_runner is not null)
        {
            return Task.CompletedTask;
        }

        _bus.SubscriptionRecovered += OnSubscriptionRecovered;
        _bus.SignInRecovered += OnSubscriptionRecovered;
        _externalWake.WakeRequested += OnExternalWake;
        _observer.Changed += OnObserverChanged;

        _log.LogInformation(
            "ShareRelay starting; maxConcurrent={MaxConcurrent} maxAttempts={MaxAttempts} tick={Tick}",
            _maxConcurrent, _maxAttempts, _tickInterval);

        // The runner is tied to the service's own stop source, not the host start token.
        // Cancelling startup therefore does not abort the loop.
        _runner = Task.Run(() => RunAsync(_stopCts.Token), CancellationToken.None);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Handlers are unsubscribed first, so no bus or observer event can add a wake after stop
        // begins.
        _bus.SubscriptionRecovered -= OnSubscriptionRecovered;
        _bus.SignInRecovered -= OnSubscriptionRecovered;
        _externalWake.WakeRequested -= OnExternalWake;
        _observer.Changed -= OnObserverChanged;

        _log.LogInformation("ShareRelay stopping (in-flight={InFlight})", Volatile.Read(ref _inFlight));

        try
        {
            _stopCts.Cancel();
            Wake();
        }
        catch (ObjectDisposedException)
        {
            // Dispose may have run already.
        }

        if (_runner is null) return;

        try
        {
            // The wait is bounded by the host's shutdown token. If that token fires first, the
            // runner keeps running until DisposeAsync.
            await _runner.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // shutdown deadline exceeded — orphan into IAsyncDisposable.
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "ShareRelay runner faulted during stop");
        }
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            _stopCts.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // Already disposed (idempotent shutdown).
        }

        if (_runner is not null)
        {
            try
            {
                // Dispose waits at most two seconds, then disposes the semaphore and token source
                // even if the runner is still active. Wake tolerates the resulting
                // ObjectDisposedException.
                await _runner.WaitAsync(TimeSpan.FromSeconds(2), CancellationToken.None).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                _log.LogWarning("ShareRelay runner did not exit within dispose budget; orphaning");
            }
            catch
            {
                // Best-effort.
            }
        }

        _stopCts.Dispose();
        _wakeSignal.Dispose();
    }

    // ---- Wake handlers ---------------------------------------------------

    private void OnSubscriptionRecovered(object? sender, EventArgs e)
    {
        Wake();
    }

    /// <summary>
    /// External wake request. The relay only gets an opportunistic wake to re-poll its DB.
    /// </summary>
    private void OnExternalWake(object? sender, EventArgs e)
    {
        Wake();
    }

    private void OnObserverChanged(object? sender, QueueDepthSnapshot snapshot)
    {
        // Trigger wake on an UploadActive decrease in the same event (a photo
        // just finished or failed -- rows may now be bridgeable). When the
        // event_id differs, reset the snapshot baseline so the next
        // same-event change computes a clean delta.
        if (snapshot.EventId != _lastSeenEventId)
        {
            // The first snapshot for a new event, including the first snapshot ever, only sets the
            // baseline and never wakes. This is why the starting int.MaxValue baseline cannot
            // trigger a wake.
            _lastSeenEventId = snapshot.EventId;
            _lastSeenUploadActive = snapshot.UploadActive;
            return;
        }

        var prev = _lastSeenUploadActive;
        _lastSeenUploadActive = snapshot.UploadActive;

        // A null EventId never wakes, even when UploadActive drops.
        if (snapshot.UploadActive < prev && snapshot.EventId is not null)
        {
            Wake();
        }
    }

    private void Wake()
    {
        try
        {
            // The semaphore has no maximum count, so each wake adds a permit, and the drain before
            // each wait clears them.
            _wakeSignal.Release();
        }
        catch (ObjectDisposedException)
        {
            // Shutdown race; harmless.
        }
        catch (SemaphoreFullException)
        {
            // Already has a pending wake; fine.
        }
    }

    // ---- Run loop --------------------------------------------------------

    private async Task RunAsync(CancellationToken ct)
    {
        // Boot recovery happens in the first tick that may drain: rows left claimed by an
        // interrupted prior session are requeued before any row is claimed.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await TickAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "ShareRelay tick threw -- continuing");
            }

            // Wait for either a wake signal or the tick interval, whichever
            // comes first. The tick is the bounded fallback if a wake is lost.
            DrainWakePermits();

            // A fresh linked source is created each iteration. It bounds the wait by the tick
            // interval and still stops at once on shutdown.
            using var tickCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            tickCts.CancelAfter(_tickInterval);

            try
            {
                await _wakeSignal.WaitAsync(tickCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Only host cancellation ends the loop. A timeout of the per-tick source just
                // starts the next tick.
                if (ct.IsCancellationRequested) break;
                // tickCts fired (timeout) — fall through to the next iteration.
            }
        }

        // Wait for in-flight rows still completing so we don't leave
        // them stuck in 'sending'.
        while (Volatile.Read(ref _inFlight) > 0 && !ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(TimeSpan.FromMilliseconds(50), _time, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private void DrainWakePermits()
    {
        // Drain any accumulated permits from prior wakes so we don't busy-loop.
        while (_wakeSignal.Wait(TimeSpan.Zero))
        {
            // consume
        }
    }

    /// <summary>
    /// One unit of drain work: enumerate eligible event(s), bridge waiting_upload rows,
    /// and dispatch up to <c>maxConcurrent</c> in-flight POSTs. Returns when all
    /// dispatched tasks have begun (not finished) — the run loop awaits the wake
    /// signal or the tick interval before the next unit.
    /// </summary>
    private async Task TickAsync(CancellationToken ct)
    {
        // The gate decides which events may drain on each tick. An empty result covers paused,
        // unknown, signed-out, and no-event states alike.
        var drainTargets = _gate.GetDrainTargets(CarryoverKind.Share);
        if (drainTargets.IsEmpty)
        {
            // Gate denies drain (paused, unknown, or no eligible event).
            // Do nothing — wait for a wake.
            _log.LogDebug(
                "ShareRelay tick: drain not allowed ({Reason})",
                drainTargets.Reason ?? "no reason");
            return;
        }

        if (!_recoverySwept)
        {
            await TrySweepAsync(ct).ConfigureAwait(false);
        }

        var inFlightSnapshot = Volatile.Read(ref _inFlight);
        // Slots are computed once per tick and shared across all events. They can be zero or
        // negative when in-flight already meets maxConcurrent. In that case bridging still runs
        // for every event, but nothing is claimed.
        var slots = _maxConcurrent - inFlightSnapshot;

        // Walk every eligible event. Bridge + claim run per-event. Slot count is
        // global — earlier events fill first.
        foreach (var eventId in drainTargets.OrderedEventIds())
        {
            // The capture pass is created per event and per tick, and the same pass instance goes
            // to bridging and to every worker claimed for that event.
            var capture = _captureShares?.Pass(eventId, drainTargets.IsCarryover(eventId), ct);

            // Step 1: bridge resolvable waiting_upload rows to queued so claim_due sees them.
            await BridgeWaitingRowsAsync(eventId, capture).ConfigureAwait(false);

            // Release AI-call/AI-video rows the capture pass holds.
            if (capture is not null)
            {
                // AI-call release is bounded by the same per-tick cap as bridging. AI-video
                // release takes no cap.
                var bridged = await capture.ReleaseWaitingAiAsync(_bridgePerTickCap).ConfigureAwait(false);
                var advanced = await capture.ReleaseWaitingAiVideoAsync().ConfigureAwait(false);
                if (bridged + advanced > 0)
                {
                    // The view is refreshed only when the capture pass actually moved at least one
                    // row.
                    _publisher.Publish(eventId);
                }
            }

            // Step 2: claim due rows and dispatch as many as we still have slots for.
            if (slots > 0)
            {
                var now = _time.GetUtcNow();
                var claimed = _shareQueue.ClaimDue(eventId, slots, now);
                if (claimed.Count == 0)
                {
                    // A carry-over event is reported drained only when nothing was claimed and the
                    // event has no active or retryable-failed rows left. The active event is never
                    // reported here.
                    if (drainTargets.IsCarryover(eventId) &&
                        _shareQueue.CountActive(eventId) == 0 &&
                        _shareQueue.CountRetryableFailed(eventId) == 0)
                    {
                        _gate.OnCarryoverDrained(CarryoverKind.Share, eventId);
                    }

                    continue;
                }

                foreach (var row in claimed)
                {
                    // The in-flight count and id are recorded before the worker starts. That way
                    // the next tick's slot snapshot and the recovery sweep's exclusion list
                    // already include this row. The worker's finally block undoes both.
                    Interlocked.Increment(ref _inFlight);
                    _inFlightIds.TryAdd(row.Id, 0);
                    slots--;

                    // This call is fire-and-forget, and Task.Run gets CancellationToken.None so
                    // the delegate always runs. That guarantees the finally block runs and the
                    // in-flight counter returns to zero.
                    _ = Task.Run(
                        () => ProcessRowSafelyAsync(row, capture, ct),
                        CancellationToken.None);
                }

                _publisher.Publish(eventId);
            }
        }

        // This completed-task await keeps the method async, while the workers run detached.
        await Task.CompletedTask.ConfigureAwait(false);
    }

    /// <summary>
    /// Look for waiting rows whose media all resolve to a
    /// <c>CloudMediaId</c> (or, for AI-call/AI-video rows, that the capture pass lets
    /// advance); flip each to <c>queued</c> so the next ClaimDue can pick it up.
    /// Rows whose media has become permanently unresolvable flip to <c>failed</c>
    /// with reason <c>media_unavailable</c> — the row would otherwise sit "waiting" forever.
    /// </summary>
    private async Task BridgeWaitingRowsAsync(
        string eventId,
        CaptureSharePass? capture)
    {
        // At most the cap's worth of waiting rows is examined per event per tick. The rest wait
        // for later ticks.
        var candidates = _shareQueue.ListWaitingUpload(eventId, _bridgePerTickCap);
        if (candidates.Count == 0)
        {
            return;
        }

        var advanced = 0;
        var failed = 0;

        foreach (var row in candidates)
        {
            // AI rows ask the capture pass; everything else checks media resolvability.
            CaptureShareBridge? bridge = (row.AiCall || row.AiVideo) && capture is not null
                ? await capture.BridgeAsync(row).ConfigureAwait(false)
                : null;

            // Non-AI rows, and AI rows with no capture pass, advance only when every key resolves.
            // AI rows with a pass follow the pass's verdict; one that gave up is released so its
            // claim fails it. A row that neither advances nor is gone stays waiting for a later tick.
            if (bridge is null ? TryResolveAllCloudMediaIds(row, out _) : bridge is CaptureShareBridge.Advance or CaptureShareBridge.GiveUp)
            {
                // MarkQueuedFromWaiting can return false, for example when the row has changed
                // state in the meantime. Such rows are not counted as advanced.
                if (_shareQueue.MarkQueuedFromWaiting(row.Id, _time.GetUtcNow()))
                {
                    advanced++;
                }
            }
            else if (bridge is null ? IsAnyMediaPermanentlyGone(row) : bridge == CaptureShareBridge.FailDead)
            {
                // A row reaches this point only if no key is both unresolved and still pending. A
                // single permanently missing direct key fails the whole row.
                _shareQueue.MarkFailed(row.Id, "media_unavailable", _time.GetUtcNow());
                failed++;
            }
        }

        // The view is refreshed only when at least one row changed state.
        if (advanced > 0 || failed > 0)
        {
            _log.LogInformation(
                "ShareRelay bridge: advanced {Advanced}, failed {Failed} waiting_upload rows for event {EventId}",
                advanced, failed, eventId);
            _publisher.Publish(eventId);
        }
    }

    /// <summary>
    /// True when at least one of the row's keys is unresolvable, is not a variant key,
    /// AND is permanently unresolvable in the upload queue.
    /// </summary>
    private bool IsAnyMediaPermanentlyGone(ShareQueueRow row)
    {
        // Keys are split the same way as in TryResolveAllCloudMediaIds, so both checks see the
        // same key set.
        foreach (var localKey in row.LocalMediaKeys.Split(
            ',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Variant keys may become resolvable later as variants complete — NOT gone.
            // Resolvable direct keys are never "gone".
            if (ShareCloudMediaIdResolver.Resolve(_uploadQueue, _variantMedia, row.EventId, localKey) is null
                && !VariantLocalMediaKeyConstants.Pattern.IsMatch(localKey)
                && _uploadQueue.IsKeyPermanentlyUnresolvable(row.EventId, localKey))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Resolve every local-media key to its cloud id. Fails
    /// closed: if any key is unresolved the share waits.
    /// </summary>
    private bool TryResolveAllCloudMediaIds(ShareQueueRow row, out IReadOnlyList<string> resolvedIds)
    {
        // Empty and whitespace-only entries are dropped. A row whose keys are all empty therefore
        // resolves to an empty id list and returns true.
        var parts = row.LocalMediaKeys.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var list = new List<string>(parts.Length);
        foreach (var key in parts)
        {
            var cloudId = ShareCloudMediaIdResolver.Resolve(_uploadQueue, _variantMedia, row.EventId, key);
            if (cloudId is null)
            {
                resolvedIds = Array.Empty<string>();
                return false;
            }
            list.Add(cloudId);
        }

        resolvedIds = list;
        return true;
    }

    // ---- Per-row processing ---------------------------------------------

    private async Task ProcessRowSafelyAsync(ShareQueueRow row, CaptureSharePass? capture, CancellationToken ct)
    {
        // These properties stay on every log line written by this row's worker until the method
        // returns.
        using var eventScope = Serilog.Context.LogContext.PushProperty("EventId", row.EventId);
        using var rowScope = Serilog.Context.LogContext.PushProperty("ShareQueueId", row.Id);
        using var typeScope = Serilog.Context.LogContext.PushProperty("ShareType", row.Type.ToString());
        try
        {
            await ProcessRowAsync(row, capture, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Host shutdown — re-arm without consuming an attempt.
            try
            {
                // This re-arm uses the current time as the next attempt time, so the row is due as
                // soon as the queue is drained again. No attempt is added.
                _shareQueue.RearmWithoutPenalty(row.Id, _time.GetUtcNow(), "shutdown_abandon", _time.GetUtcNow());
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Relay: failed to re-arm row on shutdown");
            }
        }
        catch (Exception ex)
        {
            // Anything else: synchronous DB throw, unexpected scheduler exception,
            // etc. Don't kill the worker; give the row a soft retry.
            _log.LogError(ex, "Relay: unhandled exception while processing row {RowId}", row.Id);
            // Unexpected exceptions consume an attempt, so a row that throws repeatedly ends as
            // failed once the budget runs out.
            ApplyTransientFailure(row, $"unhandled: {ex.GetType().Name}");
        }
        finally
        {
            _inFlightIds.TryRemove(row.Id, out _);
            Interlocked.Decrement(ref _inFlight);
            // The counters change on every row completion, so the queue view is refreshed. Wake
            // then lets a freed slot be reused without waiting for the tick interval.
            _publisher.Publish(row.EventId);
            // Wake the run loop so it can pick up another row immediately.
            Wake();
        }
    }

    private async Task ProcessRowAsync(ShareQueueRow row, CaptureSharePass? capture, CancellationToken ct)
    {
        _log.LogInformation(
            "Relay: processing row {RowId} (type={Type} attempt {Attempt}/{Max}, request {ShareRequestId})",
            row.Id, row.Type, row.Attempts + 1, _maxAttempts, row.ShareRequestId);

        // AI rows go through the capture pass when one is running; an AI video row without one
        // is held; everything else resolves media ids and posts directly.
        ShareSendResult? result;
        // AI rows go to the capture pass whenever one exists for this tick. Non-AI rows always
        // post directly, even when a pass is running.
        if ((row.AiCall || row.AiVideo) && capture is not null)
        {
            result = await capture.ProcessAsync(row, ct).ConfigureAwait(false);
        }
        else
        {
            result = row.AiVideo
                ? HoldWithoutCapture(row)
                : await SendResolvedAsync(row, ct).ConfigureAwait(false);
        }

        // A null result means the row was moved to another state: waiting_upload, an AI hold, or a
        // soft re-arm. None of the status handling below applies.
        if (result is null)
        {
            // The row moved to AI hold or waiting_upload.
            return;
        }

        switch (result)
        {
            case ShareSendResult.Ok ok:
                _log.LogInformation(
                    "Relay: sent row {RowId} -> {LogIdCount} cloud log id(s)", row.Id, ok.LogIds.Count);
                _shareQueue.MarkSent(row.Id, ok.LogIds, sentAt: _time.GetUtcNow(), now: _time.GetUtcNow());
                break;

            // This case must stay above the general PermanentFailure case, because switch arms are
            // tried in order. The row is failed with a fixed reason and is never re-armed here,
            // since it may already have been delivered.
            case ShareSendResult.PermanentFailure pf when pf.Code == "share_unknown":
                _log.LogError(
                    "Relay: row {RowId} may have been sent already ({Code}, request {ShareRequestId}); marking failed, never sent again by itself",
                    row.Id, pf.Code, row.ShareRequestId);
                _shareQueue.MarkFailed(row.Id, "share_unknown", _time.GetUtcNow());
                break;

            case ShareSendResult.PermanentFailure pf:
                // An event lifecycle refusal drops the row for good.
                var lifecycleReason = EventLifecycleRefusal.Describe(pf.Code, reasonKnown: true);
                if (lifecycleReason is not null)
                {
                    _log.LogWarning("Relay: row {RowId} dropped, {Reason} ({Code})", row.Id, lifecycleReason, pf.Code);
                    // The lifecycle description itself is stored as the failure reason.
                    _shareQueue.MarkFailed(row.Id, lifecycleReason, _time.GetUtcNow());
                    break;
                }

                _log.LogError(
                    "Relay: row {RowId} permanent failure ({Status}): {Reason}",
                    row.Id, pf.StatusCode, pf.Reason);
                _shareQueue.MarkFailed(row.Id, $"{pf.StatusCode}: {pf.Reason}", _time.GetUtcNow());
                break;

            case ShareSendResult.TransientFailure tf:
                // Network error with a verifiably-unreachable cloud is not a fault in
                // the row — it's "booth not connected". Re-arm the row in place via
                // RearmWithoutPenalty so a long outage cannot drain the retry budget.
                if (tf.StatusCode == 0 &&
                    tf.Reason != "timeout" &&
                    _connectivity is not null &&
                    !await _connectivity.ProbeNowAsync(ct).ConfigureAwait(false))
                {
                    _log.LogWarning(
                        "Relay: row {RowId} network failure ({Reason}) with the cloud unreachable -- waiting for the connection, no attempt used", row.Id, tf.Reason);
                    _shareQueue.RearmWithoutPenalty(
                        row.Id,
                        _time.GetUtcNow() + SoftRetryDelay,
                        $"transient_{tf.StatusCode}: {tf.Reason}",
                        _time.GetUtcNow());
                    break;
                }

                // Bump the retry counter and either re-arm with
                // backoff or fail once the budget is exhausted.
                ApplyTransientFailure(row, $"transient_{tf.StatusCode}: {tf.Reason}");
                break;

            // InProgress, Unauthorized and SubscriptionLapsed all re-arm after SoftRetryDelay
            // without touching Attempts, so no number of these answers can exhaust the budget.
            case ShareSendResult.InProgress _:
                // The server is still sending this row. Re-arm and ask again later,
                // never using an attempt.
                _log.LogInformation(
                    "Relay: row {RowId} is already being sent (request {ShareRequestId}); asking again in {Delay}, no attempt used",
                    row.Id, row.ShareRequestId, SoftRetryDelay);
                _shareQueue.RearmWithoutPenalty(
                    row.Id,
                    _time.GetUtcNow() + SoftRetryDelay,
                    "share_in_progress",
                    _time.GetUtcNow());
                break;

            case ShareSendResult.Unauthorized _:
                // Re-arm without consuming the row's retry budget and let the
                // engine gate decide whether relaying may continue.
                _log.LogInformation(
                    "Relay: 401 on row {RowId} -- soft re-arm; gate pauses until signed in again",
                    row.Id);
                _shareQueue.RearmWithoutPenalty(
                    row.Id,
                    _time.GetUtcNow() + SoftRetryDelay,
                    "unauthorized",
                    _time.GetUtcNow());
                break;

            case ShareSendResult.SubscriptionLapsed _:
                // 402. Soft re-arm so the row resumes once the gate allows draining again.
                _log.LogWarning(
                    "Relay: 402 on row {RowId} -- soft re-arm; gate will pause until subscription recovered",
                    row.Id);
                _shareQueue.RearmWithoutPenalty(
                    row.Id,
                    _time.GetUtcNow() + SoftRetryDelay,
                    "subscription_required",
                    _time.GetUtcNow());
                break;

            case ShareSendResult.AiNotEnabled _:
                // 400 AI_NOT_ENABLED on a share row.
                _log.LogError("Relay: row {RowId} got the AI call's refusal outside the AI path", row.Id);
                _shareQueue.MarkFailed(row.Id, "400: AI is not enabled for this event", _time.GetUtcNow());
                break;
        }
    }

    /// <summary>
    /// An AI video row arrived while no capture pass is running: hold it for the AI video,
    /// or soft re-arm it when it cannot be moved to the hold.
    /// </summary>
    private ShareSendResult? HoldWithoutCapture(ShareQueueRow row)
    {
        _log.LogWarning("Relay: row {RowId} waits for its AI video, but nothing here asks about clips; it is held", row.Id);
        if (!_shareQueue.MarkWaitingAi(row.Id, "awaiting_ai_video", _time.GetUtcNow()))
        {
            // The reason is left null when the hold cannot be applied, and no attempt is added.
            _shareQueue.RearmWithoutPenalty(row.Id, _time.GetUtcNow() + SoftRetryDelay, null, _time.GetUtcNow());
        }

        return null;
    }

    /// <summary>
    /// Resolve every <c>LocalMediaKeys</c> entry to its <c>CloudMediaId</c> then POST through the
    /// matching API. If any key has not resolved, this is NOT a failure — flip the row to
    /// <c>waiting_upload</c> and let the upload-completion bridge pick it up later.
    /// </summary>
    private async Task<ShareSendResult?> SendResolvedAsync(ShareQueueRow row, CancellationToken ct)
    {
        if (!TryResolveAllCloudMediaIds(row, out var cloudMediaIds))
        {
            _log.LogInformation(
                "Relay: row {RowId} not all media uploaded yet; flipping to waiting_upload",
                row.Id);
            // Moving the row to waiting_upload costs no attempt. The bridge flips it back to
            // queued once every key resolves.
            _shareQueue.MarkWaitingUpload(row.Id, "awaiting_upload", _time.GetUtcNow());
            return null;
        }

        return row.Type switch
        {
            ShareQueueType.Sms => await _shareApi.SendSmsAsync(
                new DeviceShareSmsRequest(row.EventId, cloudMediaIds, row.Recipient!, row.ConsentGiven, row.ConsentText, row.ShareRequestId),
                ct).ConfigureAwait(false),
            ShareQueueType.Email => await _shareApi.SendEmailAsync(
                new DeviceShareEmailRequest(row.EventId, cloudMediaIds, row.Recipient!, row.ConsentGiven, row.ConsentText, row.ShareRequestId),
                ct).ConfigureAwait(false),
            _ => throw new InvalidOperationException($"Unknown ShareQueueType {row.Type}"),
        };
    }

    // ---- Backoff / retry budget -----------------------------------------

    private void ApplyTransientFailure(ShareQueueRow row, string reason)
    {
        var nextAttempts = row.Attempts + 1;
        // The budget counts the failure now being applied. With maxAttempts=5, a row that already
        // has Attempts=4 fails here on its fifth failure, so it is never re-armed for a sixth
        // POST.
        if (nextAttempts >= _maxAttempts)
        {
            _log.LogError(
                "Relay: row {RowId} exhausted retry budget ({Attempts}/{Max}) -- marking failed (last reason: {Reason})",
                row.Id, nextAttempts, _maxAttempts, reason);
            _shareQueue.MarkFailed(row.Id, $"retry_budget_exhausted: {reason}", _time.GetUtcNow());
            return;
        }

        var backoff = ComputeBackoff(nextAttempts);
        var nextAttemptAt = _time.GetUtcNow() + backoff;

        _log.LogWarning(
            "Relay: row {RowId} transient failure ({Reason}); attempt {Attempt}/{Max}, retry in {Backoff}",
            row.Id, reason, nextAttempts, _maxAttempts, backoff);

        _shareQueue.RearmForRetry(row.Id, nextAttempts, nextAttemptAt, reason, _time.GetUtcNow());
    }

    /// <summary>
    /// attempts is the count after this failure, so the first transient failure uses 2^0 and its
    /// window is [0, base).
    /// </summary>
    private TimeSpan ComputeBackoff(int attempts)
    {
        // base * 2^(attempts-1) seconds, capped, with full jitter (uniform random in [0, exp]).
        var exp = _baseBackoff.TotalSeconds * Math.Pow(2, attempts - 1);
        var capped = Math.Min(exp, _maxBackoff.TotalSeconds);
        // Full jitter: the delay is uniform in [0, capped). With base 2 s, attempts=3 gives exp =
        // 2*2^2 = 8, so the retry lands anywhere from 0 to 8 s. With attempts=9, exp = 512, which
        // is capped to 300, so the delay falls in [0, 300).
        var jittered = Random.Shared.NextDouble() * capped;
        return TimeSpan.FromSeconds(jittered);
    }

    // ---- Recovery -------------------------------------------------------

    private Task TrySweepAsync(CancellationToken ct)
    {
        // When the gate allows no drain at boot, no sweep runs here, and rows left claimed stay as
        // they are until a later sweep.
        var drainTargets = _gate.GetDrainTargets(CarryoverKind.Share);
        if (drainTargets.IsEmpty)
        {
            return Task.CompletedTask;
        }

        _recoverySwept = true;

        // Rows already handed to this host instance are our own _inFlight rows. Everything
        // else claimed at boot is an interrupted prior session.
        foreach (var eventId in drainTargets.OrderedEventIds())
        {
            try
            {
                var swept = _shareQueue.SweepInterruptedToQueued(
                    eventId,
                    _inFlightIds.Keys.ToArray(),
                    _time.GetUtcNow());
                if (swept > 0)
                {
                    _log.LogInformation(
                        "Recovery sweep: requeued {Count} interrupted share rows for event {EventId}",
                        swept, eventId);
                    // Wake the observer so the queue page's counters refresh.
                    _publisher.Publish(eventId);
                }
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Recovery sweep failed for share queue (event {EventId})", eventId);
            }
        }

        return Task.CompletedTask;
    }
}
