using System.Collections.Concurrent;
using System.IO;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Services.Capture;
using SysaVan.Booth.Services.Capture.Share;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services.Connectivity;
using SysaVan.Booth.Services.Media;
using SysaVan.Booth.Services.Storage;
using SysaVan.Booth.Services.Variants;
using Serilog.Context;

namespace SysaVan.Booth.Services.Upload;

/// <summary>
/// Continuous reliable upload engine.
///
/// Drains ready <c>upload_queue</c> rows, as claimed by the repository, into
/// the cloud pipeline: presign -> PUT to S3 -> confirm -> mark
/// <c>succeeded</c> with the cloud_media_id. The upload gate decides which
/// events are drained and in what order.
///
/// Per-row error matrix:
/// <list type="bullet">
///   <item><description>Presign alreadyUploaded                -&gt; mark succeeded with returned id; skip the S3 round-trip.</description></item>
///   <item><description>Presign OK                             -&gt; PUT to uploadUrl with exact Content-Type + Content-Length; on S3 success call confirm with localMediaKey.</description></item>
///   <item><description>Presign 403                            -&gt; mark failed (guest_edit_off gets its own reason).</description></item>
///   <item><description>Presign parent_not_found               -&gt; mark failed.</description></item>
///   <item><description>Presign parent_not_ready               -&gt; see <see cref="HandleParentNotReady"/>.</description></item>
///   <item><description>Presign media_removed                  -&gt; apply the removal locally and mark failed.</description></item>
///   <item><description>Presign 400                            -&gt; mark failed (event lifecycle refusal, edit refusal or validation error).</description></item>
///   <item><description>Presign 409/401/402                    -&gt; re-arm after a short delay with no attempts penalty.</description></item>
///   <item><description>Presign 429 storage quota              -&gt; mark failed.</description></item>
///   <item><description>S3 URL expired                         -&gt; re-arm; the next tick asks for a fresh presign.</description></item>
///   <item><description>S3 403, file gone, size mismatch       -&gt; mark failed.</description></item>
///   <item><description>Confirm OK                             -&gt; mark succeeded with returned id.</description></item>
///   <item><description>Confirm 404/422/409/401/402            -&gt; re-arm after a short delay with no attempts penalty.</description></item>
///   <item><description>Confirm 403/400                        -&gt; mark failed.</description></item>
///   <item><description>Transport failure, cloud unreachable   -&gt; re-arm with no attempts penalty while the cloud is down.</description></item>
///   <item><description>Transport failure, cloud reachable     -&gt; retry with full-jitter exponential backoff up to MaxAttempts.</description></item>
///   <item><description>5xx                                    -&gt; retry with backoff.</description></item>
///   <item><description>Source file missing on disk            -&gt; mark failed reason=file_missing.</description></item>
///   <item><description>Stale <c>uploading</c> rows on startup  -&gt; re-arm to <c>queued</c> (the previous process can die mid-PUT).</description></item>
/// </list>
/// </summary>
public sealed class UploadEngineHostedService : IHostedService, IAsyncDisposable
{
    private readonly IUploadQueueRepository _uploadQueue;
    private readonly IDeviceMediaApiClient _mediaApi;
    private readonly UploadUrlAsks _uploadUrls;
    private readonly IS3UploadClient _s3;
    private readonly IUploadEngineGate _gate;
    private readonly IUploadQueuePublisher _publisher;
    private readonly BoothNotificationBus _bus;
    private readonly IUploadThroughputProvider _throughput;
    private readonly UploadEngineWakeSignal _externalWake;
    private readonly IConnectivityProvider? _connectivity;
    private readonly ILogger<UploadEngineHostedService> _log;
    private readonly TimeProvider _time;
    private readonly int _maxConcurrent;
    private readonly int _maxAttempts;
    private readonly TimeSpan _baseBackoff;
    private readonly TimeSpan _maxBackoff;
    private readonly TimeSpan _tickInterval;

    // Wakeable delay. The runner waits up to _tickInterval between ticks via
    // _wakeSignal.WaitAsync; releasing this semaphore triggers an immediate
    // tick. Releases come from the bus's recovery events, the external wake
    // signal and every finished row. Pending permits are drained before each
    // wait, so a burst of releases collapses into a single tick.
    //
    // StopAsync cancels _stopCts before disposal, so the runner observes the
    // cancel through the tick's linked CTS.
    private readonly CancellationTokenSource _stopCts = new();
    private readonly SemaphoreSlim _wakeSignal = new(initialCount: 0);

    private readonly SysaVan.Booth.Services.Media.IRemovedMediaApplier? _removedMedia;

    // Concurrency cap. _inFlight/_inFlightIds track the rows whose
    // ProcessRowSafelyAsync is running; the ids are excluded from the
    // recovery sweep.
    private int _inFlight;
    private readonly ConcurrentDictionary<long, byte> _inFlightIds = new();

    private Task? _runner;

    // Set once the recovery sweep has run against a non-empty drain target set.
    private bool _swept;

    public UploadEngineHostedService(
        IUploadQueueRepository uploadQueue,
        IDeviceMediaApiClient mediaApi,
        IS3UploadClient s3,
        IUploadEngineGate gate,
        IUploadQueuePublisher publisher,
        BoothNotificationBus bus,
        IUploadThroughputProvider throughput,
        UploadEngineWakeSignal externalWake,
        IConnectivityProvider connectivity,
        IConfiguration configuration,
        ILogger<UploadEngineHostedService> log,
        TimeProvider time,
        UploadUrlAsks uploadUrls,
        SysaVan.Booth.Services.Media.IRemovedMediaApplier? removedMedia = null)
        : this(
            uploadQueue, mediaApi, s3, gate, publisher, bus, throughput, externalWake, log, time,
            maxConcurrent: configuration.GetValue<int?>("Upload:MaxConcurrent") ?? DefaultMaxConcurrent,
            maxAttempts: configuration.GetValue<int?>("Upload:MaxAttempts") ?? DefaultMaxAttempts,
            baseBackoff: TimeSpan.FromSeconds(configuration.GetValue<double?>("Upload:BaseBackoffSeconds") ?? DefaultBaseBackoffSeconds),
            maxBackoff: TimeSpan.FromSeconds(configuration.GetValue<double?>("Upload:MaxBackoffSeconds") ?? DefaultMaxBackoffSeconds),
            tickInterval: TimeSpan.FromMilliseconds(configuration.GetValue<int?>("Upload:TickIntervalMs") ?? DefaultTickIntervalMilliseconds),
            connectivity: connectivity,
            removedMedia: removedMedia,
            uploadUrls: uploadUrls)
    {
    }

    // Defaults; each can be overridden through its Upload:* configuration key.
    public const int DefaultMaxConcurrent = 2;
    public const int DefaultMaxAttempts = 8;
    public const double DefaultBaseBackoffSeconds = 2.0;
    public const double DefaultMaxBackoffSeconds = 300.0;
    public const int DefaultTickIntervalMilliseconds = 2_000;

    /// <summary>
    /// Short delay applied to soft re-arms (verification_in_progress, etc.)
    /// so we don't tight-loop on server-side race conditions.
    /// </summary>
    public static readonly TimeSpan SoftRetryDelay = TimeSpan.FromSeconds(5);

    internal UploadEngineHostedService(
        IUploadQueueRepository uploadQueue,
        IDeviceMediaApiClient mediaApi,
        IS3UploadClient s3,
        IUploadEngineGate gate,
        IUploadQueuePublisher publisher,
        BoothNotificationBus bus,
        IUploadThroughputProvider throughput,
        UploadEngineWakeSignal externalWake,
        ILogger<UploadEngineHostedService> log,
        TimeProvider time,
        int maxConcurrent,
        int maxAttempts,
        TimeSpan baseBackoff,
        TimeSpan maxBackoff,
        TimeSpan tickInterval,
        IConnectivityProvider? connectivity = null,
        SysaVan.Booth.Services.Media.IRemovedMediaApplier? removedMedia = null,
        UploadUrlAsks? uploadUrls = null)
    {
        _removedMedia = removedMedia;
        _uploadQueue = uploadQueue;
        _mediaApi = mediaApi;
        // Without a handed-over instance the engine gets its own.
        _uploadUrls = uploadUrls ?? new UploadUrlAsks(mediaApi);
        _s3 = s3;
        _gate = gate;
        _publisher = publisher;
        _bus = bus;
        _throughput = throughput;
        _externalWake = externalWake;
        _connectivity = connectivity;
        _log = log;
        _time = time;
        // Zero or negative configuration values are clamped to 1, so at least one row can run and
        // at least one attempt is made.
        _maxConcurrent = Math.Max(1, maxConcurrent);
        _maxAttempts = Math.Max(1, maxAttempts);
        _baseBackoff = baseBackoff;
        _maxBackoff = maxBackoff;
        _tickInterval = tickInterval;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // A second StartAsync is a no-op. After a stop, _runner stays set, so the engine is not
        // started again.
        if (_runner is not null)
        {
            return Task.CompletedTask;
        }

        // Recovery events wake the engine so rows held back meanwhile drain now.
        _bus.SubscriptionRecovered += OnSubscriptionRecovered;
        _bus.SignInRecovered += OnSubscriptionRecovered;
        _externalWake.WakeRequested += OnExternalWake;

        _log.LogInformation(
            "UploadEngine starting; maxConcurrent={MaxConcurrent} maxAttempts={MaxAttempts} tick={Tick}",
            _maxConcurrent, _maxAttempts, _tickInterval);

        // The runner is tied to _stopCts rather than to the start token, so host start
        // cancellation does not stop it; only StopAsync or DisposeAsync does.
        _runner = Task.Run(() => RunAsync(_stopCts.Token), CancellationToken.None);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _bus.SubscriptionRecovered -= OnSubscriptionRecovered;
        _bus.SignInRecovered -= OnSubscriptionRecovered;
        _externalWake.WakeRequested -= OnExternalWake;

        _log.LogInformation("UploadEngine stopping (in-flight={InFlight})", Volatile.Read(ref _inFlight));
        try
        {
            // The cancel comes before Wake so the runner, once released, sees ct cancelled and
            // leaves the loop.
            _stopCts.Cancel();
            // Release the wakeable wait so RunAsync sees the cancel at once.
            // Wrapped in try/catch because StopAsync may race with
            // DisposeAsync during shutdown.
            Wake();
        }
        catch (ObjectDisposedException) { }

        // Stop before Start has nothing to wait for.
        if (_runner is null) return;

        try
        {
            // The wait is bounded by the host's stop token. When that token fires, the
            // OperationCanceledException is swallowed and the runner may still be running.
            await _runner.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // graceful stop
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "UploadEngine runner faulted during stop");
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancel may already have run in StopAsync; calling it again is harmless. After an earlier
        // dispose it throws ObjectDisposedException, which is swallowed.
        try { _stopCts.Cancel(); } catch (ObjectDisposedException) { }
        if (_runner is not null)
        {
            try { await _runner.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); }
            // WaitAsync(TimeSpan) throws TimeoutException on expiry; a runner
            // that does not exit in time is left behind.
            catch (TimeoutException)
            {
                _log.LogWarning("UploadEngine runner did not exit within dispose budget; orphaning");
            }
            catch { }
        }
        // Both are disposed even if the runner was left behind. A late Wake then hits the
        // ObjectDisposedException catch.
        _stopCts.Dispose();
        _wakeSignal.Dispose();
    }

    private void OnSubscriptionRecovered(object? sender, EventArgs e)
    {
        Wake();
    }

    /// <summary>
    /// Release the wakeable wait so the runner ticks now rather than waiting
    /// out the tick interval. Surplus permits are drained before the next
    /// wait. ObjectDisposedException means we're shutting down;
    /// SemaphoreFullException means a wake is already pending.
    /// </summary>
    private void Wake()
    {
        try { _wakeSignal.Release(); }
        catch (ObjectDisposedException) { }
        catch (SemaphoreFullException) { }
    }

    private void OnExternalWake(object? sender, EventArgs e)
    {
        // Waking is the whole signal: the next tick re-reads the drain targets.
        Wake();
    }

    private async Task RunAsync(CancellationToken ct)
    {
        // The recovery sweep runs before the first tick, so _inFlightIds is empty and every
        // uploading row in the drain targets counts as interrupted. If the gate allows no drain at
        // startup, the sweep is tried again before each tick until it runs; rows claimed meanwhile
        // are skipped.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (!_swept) await TrySweepAsync(ct).ConfigureAwait(false);
                await TickAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                // Any other exception is logged, and the loop keeps going so one bad tick does not
                // stop uploads.
                _log.LogError(ex, "UploadEngine tick threw -- continuing");
            }

            // Wakeable delay: returns on a wake release, on cancellation, or
            // when the tick interval runs out, whichever comes first.
            DrainWakePermits();
            using var tickCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source fires on stop or after _tickInterval. The catch below tells the
            // two apart through ct.
            tickCts.CancelAfter(_tickInterval);
            try
            {
                await _wakeSignal.WaitAsync(tickCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Only a stop ends the loop; the timeout path falls through to the next tick.
                if (ct.IsCancellationRequested) break;
                // Tick interval elapsed: go on with the next tick.
            }
        }

        while (Volatile.Read(ref _inFlight) > 0 && !ct.IsCancellationRequested)
        {
            try { await Task.Delay(TimeSpan.FromMilliseconds(50), _time, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>
    /// Drain any pending permits from _wakeSignal so the following WaitAsync
    /// blocks until the next wake (or tick-interval timeout).
    /// </summary>
    private void DrainWakePermits()
    {
        // Wait(TimeSpan.Zero) never blocks; it returns false once no permit is left.
        while (_wakeSignal.Wait(TimeSpan.Zero)) { /* consume one permit */ }
    }

    private Task TickAsync(CancellationToken ct)
    {
        var targets = _gate.GetDrainTargets(CarryoverKind.Upload);
        if (targets.IsEmpty)
        {
            _log.LogDebug("UploadEngine tick: drain not allowed ({Reason})", targets.Reason ?? "no reason");
            return Task.CompletedTask;
        }

        // Concurrency cap: fill only the slots not taken by rows in flight.
        var current = Volatile.Read(ref _inFlight);
        var remaining = _maxConcurrent - current;
        if (remaining <= 0) return Task.CompletedTask;

        // The target events in priority order.
        foreach (var eventId in targets.OrderedEventIds())
        {
            if (remaining <= 0) break;
            // The claim is capped at the free slots, so earlier events in priority order can use
            // up all slots before later ones are asked.
            var rows = _uploadQueue.ClaimReadyRows(eventId, remaining, _time.GetUtcNow());
            if (rows.Count == 0)
            {
                // A carryover event with no ready, active or retryable-failed
                // rows is drained; tell the gate.
                if (targets.IsCarryover(eventId)
                    && _uploadQueue.CountActive(eventId) == 0
                    && _uploadQueue.CountRetryableFailed(eventId) == 0)
                {
                    _gate.OnCarryoverDrained(CarryoverKind.Upload, eventId);
                }
                continue;
            }

            foreach (var row in rows)
            {
                // The slot is counted before the task starts, so a wake-triggered tick cannot
                // claim past the cap while this task is still starting.
                Interlocked.Increment(ref _inFlight);
                _inFlightIds.TryAdd(row.Id, 0); // bookkeeping for the recovery sweep
                remaining--;
                // Task.Run gets no token, so the task always starts and its finally always frees
                // the slot and in-flight id. A cancelled token inside leads to a penalty-free
                // re-arm, not a lost row.
                _ = Task.Run(() => ProcessRowSafelyAsync(row, ct), CancellationToken.None);
            }

            // Published only for events where rows were claimed. Finishing rows publish again from
            // ProcessRowSafelyAsync.
            _publisher.Publish(eventId);
        }

        return Task.CompletedTask;
    }

    private async Task ProcessRowSafelyAsync(UploadQueueRow row, CancellationToken ct)
    {
        // Every log line inside ProcessRowAsync carries EventId +
        // UploadQueueId + LocalMediaKey.
        using var eventScope = LogContext.PushProperty("EventId", row.EventId);
        using var rowScope = LogContext.PushProperty("UploadQueueId", row.Id);
        using var keyScope = LogContext.PushProperty("LocalMediaKey", row.LocalMediaKey);

        try
        {
            await ProcessRowAsync(row, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Shutdown: re-arm the row without penalty so it is picked up
            // again on the next run.
            try
            {
                // Due at once, so the next process picks the row up on its first tick.
                _uploadQueue.RearmWithoutPenalty(row.Id, _time.GetUtcNow(), "shutdown_abandon", _time.GetUtcNow());
            }
            catch (Exception rearm)
            {
                _log.LogWarning(rearm, "Engine: failed to re-arm row on shutdown");
            }
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Engine: unhandled exception while processing row {RowId}", row.Id);
            // An unexpected exception spends an attempt, so a row that always throws ends failed
            // rather than retrying forever.
            ApplyTransientFailure(row, reason: "unhandled: " + ex.GetType().Name);
        }
        finally
        {
            // The id is removed before the count drops, so the slot is never seen free while the
            // id is still excluded. Wake then lets the runner refill the slot without waiting out
            // the tick interval.
            _inFlightIds.TryRemove(row.Id, out _);
            Interlocked.Decrement(ref _inFlight);
            _publisher.Publish(row.EventId);
            Wake();
        }
    }

    /// <summary>
    /// Builds the presign request for a queue row. Shared by the engine's own
    /// ask (<see cref="AskUploadUrlAsync"/>) and the early one
    /// (<see cref="UploadUrlAsks"/>), so both make exactly the same request.
    /// </summary>
    internal static PresignMediaRequest PresignRequest(UploadQueueRow row) => new()
    {
        EventId = row.EventId,
        FileName = Path.GetFileName(row.FilePath),
        ContentType = row.ContentType,
        FileSize = row.FileSizeBytes,
        LocalMediaKey = row.LocalMediaKey,
        ParentLocalMediaKey = row.ParentLocalMediaKey,
        VariantType = row.VariantType,
        CaptureKind = row.CaptureKind,
        AiStyle = row.AiStyle,
        AiVideo = row.AiVideo,
        AiConsent = SysaVan.Booth.Services.Capture.AiConsentRecord.FromJson(row.AiConsent),
    };

    /// <summary>
    /// What the cloud said about AI for this row; kept only for rows with a
    /// capture kind, null otherwise.
    /// </summary>
    internal static bool? SentToAiOf(UploadQueueRow row, bool? answer)
        => row.CaptureKind is not null ? answer : null;

    /// <summary>
    /// Asks the cloud whether this row's file can be uploaded and where to.
    /// An answer from the early ask in flight for the row is taken when it is
    /// usable; otherwise the engine asks itself.
    /// </summary>
    private async Task<PresignResult> AskUploadUrlAsync(UploadQueueRow row, CancellationToken ct)
    {
        var answer = await _uploadUrls.AskAsync(row, ct).ConfigureAwait(false);
        // An answer that is this row's own is returned whatever it is, failures included. An
        // answer shared from an early ask is taken only when it is usable; otherwise a fresh
        // presign is made below.
        if (answer.Result is { } early && !answer.Shared)
        {
            return early;
        }
        if (answer.Result is PresignResult.Ok or PresignResult.AlreadyUploaded)
        {
            _log.LogInformation("Engine: row {RowId} takes the answer of the early upload-url in flight for it", row.Id);
            return answer.Result;
        }
        _log.LogInformation(
            "Engine: the early upload-url in flight for row {RowId} gave {Result}; asking itself",
            row.Id, (object?)answer.Result ?? "no answer");
        return await _mediaApi.PresignAsync(PresignRequest(row), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Processes one row. State transitions on the row go through
    /// <see cref="IUploadQueueRepository"/>.
    /// </summary>
    private async Task ProcessRowAsync(UploadQueueRow row, CancellationToken ct)
    {
        _log.LogInformation(
            "Engine: processing row {RowId} (attempt {Attempt}/{Max})",
            row.Id, row.Attempts + 1, _maxAttempts);

        // Source file missing? Fail fast, no network call.
        if (!File.Exists(row.FilePath))
        {
            _log.LogError("Engine: file missing for row {RowId}: {Path}", row.Id, row.FilePath);
            _uploadQueue.MarkFailed(row.Id, "file_missing", _time.GetUtcNow());
            return;
        }

        var presign = await AskUploadUrlAsync(row, ct).ConfigureAwait(false);
        // Runs before the switch, so any ids the answer carries are kept whichever branch follows,
        // including the failing ones.
        EarlyCloudIds.Keep(_uploadQueue, row, presign, _log);
        switch (presign)
        {
            case PresignResult.Ok ok:
                await PutAndConfirmAsync(row, ok.Response, ct).ConfigureAwait(false);
                break;

            case PresignResult.AlreadyUploaded already:
                _log.LogInformation(
                    "Engine: alreadyUploaded short-circuit for row {RowId} -> cloudMediaId {CloudMediaId}",
                    row.Id, already.CloudMediaId);
                // The PUT and confirm are skipped. The cloud's id is stored directly.
                _uploadQueue.MarkSucceeded(row.Id, already.CloudMediaId, _time.GetUtcNow(), SentToAiOf(row, already.SentToAi));
                break;

            case PresignResult.Forbidden forbidden:
                // Entitlement is permanent for the event; no point retrying.
                if (forbidden.Code == "guest_edit_off")
                {
                    _log.LogWarning("Engine: guest edit row {RowId} refused on presign: guest_edit_off", row.Id);
                    _uploadQueue.MarkFailed(row.Id, "Guest edits are off for this event", _time.GetUtcNow());
                }
                else
                {
                    _log.LogError("Engine: 403 on presign for row {RowId} -- permanent failure", row.Id);
                    _uploadQueue.MarkFailed(row.Id, "forbidden", _time.GetUtcNow());
                }
                break;

            case PresignResult.ParentNotFound:
                _log.LogWarning("Engine: guest edit row {RowId} refused on presign: parent_not_found", row.Id);
                _uploadQueue.MarkFailed(row.Id, "Original photo not found", _time.GetUtcNow());
                break;

            case PresignResult.ParentNotReady:
                HandleParentNotReady(row);
                break;

            case PresignResult.MediaRemoved:
                // Removed on the dashboard: apply the removal locally and
                // fail the row as operator-cleared.
                _log.LogWarning(
                    "Engine: row {RowId} refused on presign: media_removed (removed on the dashboard)",
                    row.Id);
                // Without an applier, only the row is failed; no local removal happens.
                _removedMedia?.Apply(row.EventId, [row.LocalMediaKey]);
                _uploadQueue.MarkFailed(row.Id, "operator_cleared", _time.GetUtcNow());
                break;

            case PresignResult.ValidationError validation:
                // Event lifecycle codes are checked first, so they take precedence over the
                // guest-edit codes below.
                if (EventLifecycleRefusal.Describe(validation.Code, false) is { } gone)
                {
                    _log.LogWarning("Engine: row {RowId} dropped on presign, {Reason} ({Code})",
                        row.Id, gone, validation.Code);
                    _uploadQueue.MarkFailed(row.Id, gone, _time.GetUtcNow());
                    break;
                }
                string? editReason = validation.Code switch
                {
                    "invalid_parent" => "Original photo can't be edited",
                    "invalid_edit_file" => "Not a valid photo",
                    _ => null,
                };
                if (editReason is not null)
                {
                    // The cloud refused this edit row, not the request shape.
                    _log.LogWarning("Engine: guest edit row {RowId} refused on presign: {Code}", row.Id, validation.Code);
                    _uploadQueue.MarkFailed(row.Id, editReason, _time.GetUtcNow());
                }
                else
                {
                    _log.LogError("Engine: 400 on presign for row {RowId}: {Message}", row.Id, validation.Message);
                    _uploadQueue.MarkFailed(row.Id, "validation: " + validation.Message, _time.GetUtcNow());
                }
                break;

            case PresignResult.VerificationInProgress:
                _log.LogInformation("Engine: 409 verification_in_progress on presign for row {RowId} -- soft retry", row.Id);
                _uploadQueue.RearmWithoutPenalty(row.Id, _time.GetUtcNow() + SoftRetryDelay, "verification_in_progress", _time.GetUtcNow());
                break;

            case PresignResult.Unauthorized:
                // A 401 is a token problem, not the row's: re-arm without penalty.
                _log.LogWarning("Engine: 401 on presign for row {RowId} -- soft re-arm; engine will pause", row.Id);
                // Re-armed rows come back after SoftRetryDelay, which is 5 s, so a persistent 401
                // costs one request per row every 5 s at most while the gate lets draining go on.
                _uploadQueue.RearmWithoutPenalty(row.Id, _time.GetUtcNow() + SoftRetryDelay, "unauthorized", _time.GetUtcNow());
                break;

            case PresignResult.SubscriptionRequired:
                // Re-arm; nothing is lost while the subscription is missing.
                _log.LogWarning("Engine: 402 on presign for row {RowId} -- soft re-arm; gate will pause draining", row.Id);
                _uploadQueue.RearmWithoutPenalty(row.Id, _time.GetUtcNow() + SoftRetryDelay, "subscription_required", _time.GetUtcNow());
                break;

            case PresignResult.StorageQuotaExceeded quota:
                // Over the cloud storage limit: permanent for this photo.
                _log.LogWarning("Engine: 429 storage_quota_exceeded on presign for row {RowId} -- permanent failure (used={StorageUsedBytes}, limit={StorageLimitBytes}, plan={PlanType})",
                    row.Id, quota.Details.StorageUsedBytes, quota.Details.StorageLimitBytes, quota.Details.PlanType);
                _uploadQueue.MarkFailed(row.Id,
                    $"Cloud storage limit exceeded ({quota.Details.StorageUsedBytes}/{quota.Details.StorageLimitBytes} bytes used)",
                    _time.GetUtcNow());
                break;

            case PresignResult.ServerError server:
                ApplyTransientFailure(row, $"presign_5xx_{server.StatusCode}: {server.Message}");
                break;

            case PresignResult.NetworkError net:
                // A timeout is not taken as a sign of an outage.
                await ApplyNetworkFailureAsync(row, $"presign_network_{net.Kind}",
                    mayBeOutage: net.Kind != NetworkErrorKind.Timeout, ct).ConfigureAwait(false);
                break;
        }
    }

    /// <summary>
    /// 409 parent_not_ready: the row was presigned before its parent's
    /// upload landed. Client-derived variant parents and parents that already
    /// succeeded are retried with backoff; a failed or missing parent fails
    /// the row; otherwise the row is re-armed without an attempts penalty.
    /// </summary>
    private void HandleParentNotReady(UploadQueueRow row)
    {
        var parentKey = row.ParentLocalMediaKey;
        // Client-derived variant keys have no upload_queue row of their own.
        if (parentKey is not null
            && VariantLocalMediaKeyConstants.Pattern.IsMatch(parentKey))
        {
            ApplyTransientFailure(row, "parent_not_ready");
            return;
        }
        // A null parentKey also leads here with parent null, so a row without a parent key that
        // gets parent_not_ready fails at once.
        var parent = parentKey is null ? null : _uploadQueue.TryGetByEventAndKey(row.EventId, parentKey);
        if (parent is null || parent.Status == UploadQueueStatus.Failed)
        {
            // The original can't arrive: it failed or its row is gone.
            _log.LogWarning(
                "Engine: guest edit row {RowId} failed: its original {ParentKey} can't upload ({ParentStatus})",
                row.Id, parentKey, parent?.Status.ToString() ?? "no row");
            _uploadQueue.MarkFailed(row.Id, "Original photo didn't upload", _time.GetUtcNow());
            return;
        }

        // The parent is done locally but the cloud still reports it not ready. Backoff spends
        // attempts, so this wait is bounded by MaxAttempts.
        if (parent.Status == UploadQueueStatus.Succeeded)
        {
            ApplyTransientFailure(row, "parent_not_ready");
            return;
        }

        // The parent is still queued or uploading, so the wait costs no attempt; it ends when the
        // parent succeeds or fails.
        _log.LogInformation("Engine: 409 parent_not_ready on presign for row {RowId} -- soft retry", row.Id);
        _uploadQueue.RearmWithoutPenalty(row.Id, _time.GetUtcNow() + SoftRetryDelay, "parent_not_ready", _time.GetUtcNow());
    }

    private async Task PutAndConfirmAsync(UploadQueueRow row, PresignMediaResponse presign, CancellationToken ct)
    {
        // A URL that is not absolute is counted as a transient failure, so a bad presign is
        // retried and bounded by MaxAttempts.
        if (!Uri.TryCreate(presign.UploadUrl, UriKind.Absolute, out var presigned) || presigned is null)
        {
            _log.LogError("Engine: presign returned non-absolute uploadUrl for row {RowId}", row.Id);
            ApplyTransientFailure(row, "presign_uploadurl_invalid");
            return;
        }

        // PUT exact byte count + exact Content-Type. Drift = signature mismatch (403).
        var putResult = await _s3.PutAsync(presigned, row.FilePath, row.ContentType, row.FileSizeBytes, ct)
            .ConfigureAwait(false);

        switch (putResult)
        {
            case S3UploadResult.Ok:
                // Record the bytes just uploaded for the throughput figure.
                try { _throughput.RecordBytes(row.FileSizeBytes); }
                catch (Exception ex) { _log.LogWarning(ex, "Throughput tracker RecordBytes threw"); }
                break;

            case S3UploadResult.UrlExpired expired:
                // PUT URL aged out; re-arm without burning an attempt and let the
                // next tick re-presign for a fresh URL.
                _log.LogWarning("Engine: S3 URL expired for row {RowId}: {Message} -- re-presigning soon", row.Id, expired.Message);
                _uploadQueue.RearmWithoutPenalty(row.Id, _time.GetUtcNow() + SoftRetryDelay, "s3_url_expired", _time.GetUtcNow());
                return;

            case S3UploadResult.Forbidden forbidden:
                _log.LogError("Engine: S3 forbidden for row {RowId}: {Message} -- permanent failure", row.Id, forbidden.Message);
                _uploadQueue.MarkFailed(row.Id, "s3_forbidden: " + forbidden.Message, _time.GetUtcNow());
                return;

            case S3UploadResult.FileGone:
                _log.LogError("Engine: file gone before S3 PUT for row {RowId}: {Path}", row.Id, row.FilePath);
                _uploadQueue.MarkFailed(row.Id, "file_gone_before_put", _time.GetUtcNow());
                return;

            case S3UploadResult.FileSizeMismatch mismatch:
                _log.LogError(
                    "Engine: file size mismatch for row {RowId} (expected {Expected}, actual {Actual}) -- permanent failure",
                    row.Id, mismatch.ExpectedSize, mismatch.ActualSize);
                _uploadQueue.MarkFailed(row.Id, $"size_mismatch: {mismatch.ExpectedSize} vs {mismatch.ActualSize}", _time.GetUtcNow());
                return;

            case S3UploadResult.ServerError server:
                ApplyTransientFailure(row, $"s3_{server.StatusCode}: {server.Message}");
                return;

            case S3UploadResult.NetworkError net:
                // IsTransport decides whether the outage probe is tried; non-transport errors
                // always spend an attempt.
                await ApplyNetworkFailureAsync(row, "s3_network: " + net.Message, net.IsTransport, ct)
                    .ConfigureAwait(false);
                return;
        }

        // Reached only after a successful PUT, because every other S3 outcome returns above.
        var confirm = await _mediaApi.ConfirmAsync(new ConfirmMediaRequest
        {
            EventId = row.EventId,
            LocalMediaKey = row.LocalMediaKey,
            CaptureKind = row.CaptureKind,
            AiStyle = row.AiStyle,
            AiVideo = row.AiVideo,
            AiConsent = SysaVan.Booth.Services.Capture.AiConsentRecord.FromJson(row.AiConsent),
        }, ct).ConfigureAwait(false);

        switch (confirm)
        {
            case ConfirmResult.Ok ok:
                _log.LogInformation(
                    "Engine: confirmed row {RowId} -> cloudMediaId {CloudMediaId} (alreadyConfirmed={Already})",
                    row.Id, ok.Response.CloudMediaId, ok.Response.AlreadyConfirmed);
                _uploadQueue.MarkSucceeded(row.Id, ok.Response.CloudMediaId, _time.GetUtcNow(),
                    SentToAiOf(row, ok.Response.SentToAi));
                break;

            case ConfirmResult.MediaNotFound:
                // The cloud lost the reservation; soft re-arm so the next
                // attempt re-presigns.
                _log.LogWarning("Engine: 404 media_not_found on confirm for row {RowId} -- soft re-arm to re-presign", row.Id);
                // The next attempt starts again from presign, because nothing about the earlier
                // presign is kept on the row here.
                _uploadQueue.RearmWithoutPenalty(row.Id, _time.GetUtcNow() + SoftRetryDelay, "media_not_found", _time.GetUtcNow());
                break;

            case ConfirmResult.UploadNotFound:
                // The uploaded file isn't where the cloud expects it; soft
                // re-arm so the next attempt re-presigns and re-PUTs.
                _log.LogWarning("Engine: 422 upload_not_found on confirm for row {RowId} -- soft re-arm to re-presign + re-PUT", row.Id);
                _uploadQueue.RearmWithoutPenalty(row.Id, _time.GetUtcNow() + SoftRetryDelay, "upload_not_found", _time.GetUtcNow());
                break;

            case ConfirmResult.VerificationInProgress:
                _log.LogInformation("Engine: 409 verification_in_progress on confirm for row {RowId} -- soft retry", row.Id);
                _uploadQueue.RearmWithoutPenalty(row.Id, _time.GetUtcNow() + SoftRetryDelay, "verification_in_progress", _time.GetUtcNow());
                break;

            case ConfirmResult.Forbidden:
                _log.LogError("Engine: 403 on confirm for row {RowId} -- permanent failure", row.Id);
                _uploadQueue.MarkFailed(row.Id, "forbidden_on_confirm", _time.GetUtcNow());
                break;

            case ConfirmResult.ValidationError validation:
                if (EventLifecycleRefusal.Describe(validation.Code, false) is { } gone)
                {
                    // Same drop as the presign branch.
                    _log.LogWarning("Engine: row {RowId} dropped on confirm, {Reason} ({Code})",
                        row.Id, gone, validation.Code);
                    _uploadQueue.MarkFailed(row.Id, gone, _time.GetUtcNow());
                    break;
                }
                _log.LogError("Engine: 400 on confirm for row {RowId}: {Message}", row.Id, validation.Message);
                _uploadQueue.MarkFailed(row.Id, "validation_on_confirm: " + validation.Message, _time.GetUtcNow());
                break;

            case ConfirmResult.Unauthorized:
                _log.LogWarning("Engine: 401 on confirm for row {RowId} -- soft re-arm", row.Id);
                _uploadQueue.RearmWithoutPenalty(row.Id, _time.GetUtcNow() + SoftRetryDelay, "unauthorized_on_confirm", _time.GetUtcNow());
                break;

            case ConfirmResult.SubscriptionRequired:
                _log.LogWarning("Engine: 402 on confirm for row {RowId} -- soft re-arm", row.Id);
                _uploadQueue.RearmWithoutPenalty(row.Id, _time.GetUtcNow() + SoftRetryDelay, "subscription_required_on_confirm", _time.GetUtcNow());
                break;

            case ConfirmResult.ServerError server:
                ApplyTransientFailure(row, $"confirm_5xx_{server.StatusCode}: {server.Message}");
                break;

            case ConfirmResult.NetworkError net:
                await ApplyNetworkFailureAsync(row, $"confirm_network_{net.Kind}",
                        mayBeOutage: net.Kind != NetworkErrorKind.Timeout, ct)
                    .ConfigureAwait(false);
                break;
        }
    }

    /// <summary>
    /// A request that failed before any HTTP status came back. When the cloud
    /// is proven unreachable the row waits with the soft-retry delay and
    /// without spending its MaxAttempts budget; otherwise it takes the normal
    /// backoff path.
    /// </summary>
    private async Task ApplyNetworkFailureAsync(
        UploadQueueRow row, string reason, bool mayBeOutage, CancellationToken ct)
    {
        // Timeouts and a missing connectivity provider skip the probe and always take the
        // attempts-spending path.
        var outage = mayBeOutage && _connectivity is not null;
        if (outage)
        {
            // The probe returns true when the cloud is reachable. Only a failed probe counts as an
            // outage, and only an outage waits without penalty.
            outage = !await _connectivity!.ProbeNowAsync(ct).ConfigureAwait(false);
        }
        if (outage)
        {
            _log.LogWarning(
                "Engine: row {RowId} network failure ({Reason}) with the cloud unreachable -- waiting for the connection, no attempt used",
                row.Id, reason);
            _uploadQueue.RearmWithoutPenalty(row.Id, _time.GetUtcNow() + SoftRetryDelay, reason, _time.GetUtcNow());
            return;
        }
        ApplyTransientFailure(row, reason);
    }

    private void ApplyTransientFailure(UploadQueueRow row, string reason)
    {
        var nextAttempts = row.Attempts + 1;
        // Attempts counts only failures that went through this method; soft re-arms never raise
        // it. With MaxAttempts 8, a row already at 7 attempts fails for good on its next transient
        // failure instead of being scheduled again.
        if (nextAttempts >= _maxAttempts)
        {
            _log.LogError(
                "Engine: row {RowId} exhausted retry budget ({Attempts}/{Max}) -- marking failed (last reason: {Reason})",
                row.Id, nextAttempts, _maxAttempts, reason);
            _uploadQueue.MarkFailed(row.Id, "retry_budget_exhausted: " + reason, _time.GetUtcNow());
            return;
        }

        var backoff = ComputeBackoff(nextAttempts);
        var nextAt = _time.GetUtcNow() + backoff;
        _log.LogWarning(
            "Engine: row {RowId} transient failure ({Reason}); attempt {Attempt}/{Max}, retry in {Backoff}",
            row.Id, reason, nextAttempts, _maxAttempts, backoff);
        _uploadQueue.RearmForRetry(row.Id, nextAttempts, nextAt, reason, _time.GetUtcNow());
    }

    /// <summary>
    /// Full-jitter exponential backoff:
    /// delay = uniform(0, min(cap, base * 2^(attempts-1))).
    /// </summary>
    private TimeSpan ComputeBackoff(int attempts)
    {
        // The ceiling doubles per attempt and is capped. With base 2 s and cap 300 s: attempt 1
        // gives up to 2 s, attempt 4 up to 16 s, attempt 8 up to 256 s, attempt 9 up to 300 s (512
        // capped). Math.Pow works in double, so a large attempt count reaches the cap without
        // integer overflow.
        var maxBackoffSeconds = Math.Min(
            _baseBackoff.TotalSeconds * Math.Pow(2, attempts - 1),
            _maxBackoff.TotalSeconds);
        // NextDouble is in [0, 1), so the delay can be zero. It is always below the ceiling, which
        // spreads out retries that failed together.
        var jitterSeconds = Random.Shared.NextDouble() * maxBackoffSeconds;
        return TimeSpan.FromSeconds(jitterSeconds);
    }

    /// <summary>
    /// Recovery sweep: rows left in <c>uploading</c> by a previous process
    /// instance that died mid-flight are re-armed to <c>queued</c> for every
    /// drain target, skipping rows this instance has in flight.
    /// </summary>
    private Task TrySweepAsync(CancellationToken ct)
    {
        var targets = _gate.GetDrainTargets(CarryoverKind.Upload);
        if (targets.IsEmpty) return Task.CompletedTask;
        _swept = true;

        foreach (var eventId in targets.OrderedEventIds())
        {
            try
            {
                // A snapshot taken per event, so the repository gets a fixed exclusion list.
                var snapshotIds = _inFlightIds.Keys.ToArray();
                var batch = _uploadQueue.SweepInterruptedToQueued(
                    eventId, snapshotIds, _time.GetUtcNow());
                if (batch > 0)
                {
                    _log.LogInformation(
                        "Recovery sweep: requeued {Count} interrupted rows for event {EventId}",
                        batch, eventId);
                    _publisher.Publish(eventId);
                }
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Recovery sweep failed for event {EventId}", eventId);
            }
        }
        return Task.CompletedTask;
    }
}
