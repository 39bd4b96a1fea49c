using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Services.Capture.Share;
using SysaVan.Booth.Services.EventSession;
using SysaVan.Booth.Services.Media;
using SysaVan.Booth.Services.Print;
using SysaVan.Booth.Services.Storage;
using SysaVan.Booth.Services.Sync;
using SysaVan.Booth.Services.Variants;

namespace SysaVan.Booth.Services.Capture.AiPrint;

/// <summary>
/// Makes the Capture session's AI print.
///
/// Each waiting row is checked on every pass: the switch, the manifest's print
/// setting and the take mode decide whether anything is made, and the rules decide
/// per row whether to wait, skip or make and queue the sheet.
/// </summary>
public sealed class CaptureAiPrintMaker : IHostedService, IAsyncDisposable
{
    /// <summary>
    /// The fallback cadence: a pass runs at least this often even when no new
    /// media wakes the loop.
    /// </summary>
    public static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(30);

    private readonly IMediaFeedSignal _feed;
    private readonly IEventSessionService _session;
    private readonly ISyncManifestStore _manifests;
    private readonly ICaptureAiPrintRepository _aiPrints;
    private readonly IUploadQueueRepository _uploads;
    private readonly ICaptureShareLookup _lookup;
    private readonly ITransformFailureStore _failures;
    private readonly CaptureAiPrintSheet _sheet;
    private readonly IPrintQueueRepository _printQueue;
    private readonly IPrintWorkerWaker _printWaker;
    private readonly TimeProvider _time;
    private readonly ILogger<CaptureAiPrintMaker> _log;
    private readonly TimeSpan _tickInterval;
    private readonly ICaptureEventPrinting? _capturePrinting;
    private readonly IEventPrintBudget? _budget;
    private readonly CancellationTokenSource _stopCts = new();

    /// <summary>
    /// Wakes the loop for an immediate pass whenever the media feed reports a new item.
    /// </summary>
    private System.Action<SysaVan.Booth.Services.Media.MediaAddedEvent>? _addedHandler;

    /// <summary>A wake arrived while a pass was already running.</summary>
    private readonly SemaphoreSlim _wakeSignal = new(initialCount: 0);

    private Task? _runner;

    public CaptureAiPrintMaker(
        IMediaFeedSignal feed,
        IEventSessionService session,
        ISyncManifestStore manifests,
        ICaptureAiPrintRepository aiPrints,
        IUploadQueueRepository uploads,
        ICaptureShareLookup lookup,
        ITransformFailureStore failures,
        CaptureAiPrintSheet sheet,
        IPrintQueueRepository printQueue,
        IPrintWorkerWaker printWaker,
        TimeProvider time,
        ILogger<CaptureAiPrintMaker> log,
        ICaptureEventPrinting? capturePrinting = null,
        IEventPrintBudget? budget = null)
        : this(
            feed, session, manifests, aiPrints, uploads, lookup, failures, sheet, printQueue, printWaker, time, log,
            tickInterval: TickInterval,
            capturePrinting: capturePrinting,
            budget: budget)
    {
    }

    /// <summary>The tick interval is a seam so a test doesn't wait it out.</summary>
    internal CaptureAiPrintMaker(
        IMediaFeedSignal feed,
        IEventSessionService session,
        ISyncManifestStore manifests,
        ICaptureAiPrintRepository aiPrints,
        IUploadQueueRepository uploads,
        ICaptureShareLookup lookup,
        ITransformFailureStore failures,
        CaptureAiPrintSheet sheet,
        IPrintQueueRepository printQueue,
        IPrintWorkerWaker printWaker,
        TimeProvider time,
        ILogger<CaptureAiPrintMaker> log,
        TimeSpan tickInterval,
        ICaptureEventPrinting? capturePrinting = null,
        IEventPrintBudget? budget = null)
    {
        _feed = feed;
        _session = session;
        _manifests = manifests;
        _aiPrints = aiPrints;
        _uploads = uploads;
        _lookup = lookup;
        _failures = failures;
        _sheet = sheet;
        _printQueue = printQueue;
        _printWaker = printWaker;
        _time = time;
        _log = log;
        _tickInterval = tickInterval;
        _capturePrinting = capturePrinting;
        _budget = budget;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // A second start is a no-op, so the handler is hooked and the runner started once.
        if (_runner is not null)
        {
            return Task.CompletedTask;
        }

        // Each new feed entry wakes the loop so the maker doesn't wait for the next
        // tick. The runner also passes on its own cadence so work that is already
        // resolved at start-up is picked up anyway.
        _addedHandler = _ => Wake();
        _feed.Added += _addedHandler;

        // The runner gets CancellationToken.None so the host's start token can't cancel it; only
        // _stopCts ends the loop.
        _runner = Task.Run(() => RunAsync(_stopCts.Token), CancellationToken.None);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (_addedHandler is not null)
        {
            // Unhooking first means no new wakes are queued from the feed while the loop winds
            // down.
            try { _feed.Added -= _addedHandler; } catch { /* unhook best-effort */ }
            _addedHandler = null;
        }

        try
        {
            _stopCts.Cancel();
            // The wake cuts short the sleep so the loop sees the cancel now rather than at the
            // next tick.
            Wake();
        }
        catch (ObjectDisposedException)
        {
            // Stop ran again after a dispose.
        }

        if (_runner is null)
        {
            return;
        }

        try
        {
            // Waits only as long as the host allows; a pass still running past that is left to
            // finish on its own.
            await _runner.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The orchestrator's stop token, not ours -- we exit on _stopCts.
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Capture: the AI print maker faulted during stop");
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
        }

        if (_runner is not null)
        {
            try
            {
                // Dispose waits at most two seconds; a runner still busy then is abandoned and
                // keeps running after the token source and semaphore are disposed.
                await _runner.WaitAsync(TimeSpan.FromSeconds(2), CancellationToken.None)
                             .ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                _log.LogWarning("Capture: the AI print maker did not exit within the dispose budget; orphaning");
            }
            catch
            {
            }
        }

        // Disposed after the wait so a runner that exited cleanly never touches a disposed
        // semaphore.
        _stopCts.Dispose();
        _wakeSignal.Dispose();
    }

    private void Wake()
    {
        // A wake while a pass is already running is not lost: WaitAsync returns
        // immediately on a held permit, so the next tick re-checks. Extra permits
        // are drained before each pass.
        try
        {
            // A dispose or a full semaphore just drops the wake; the tick still brings the next
            // pass.
            _wakeSignal.Release();
        }
        catch (ObjectDisposedException)
        {
        }
        catch (SemaphoreFullException)
        {
        }
    }

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // Permits from wakes during the previous sleep are folded into this pass, so a burst
            // of new media runs one pass, not one per item.
            DrainWakePermits();

            try
            {
                await PassOnceAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Capture: an AI print pass threw -- continuing");
            }

            // Sleep until the next tick OR an external wake, whichever lands first.
            using var tick = new CancellationTokenSource(_tickInterval, _time);
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct, tick.Token);
            try
            {
                await _wakeSignal.WaitAsync(wait.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // A tick timeout lands here too; only our stop ends the loop, a timeout starts the
                // next pass.
                if (ct.IsCancellationRequested)
                {
                    break;
                }
            }
        }
    }

    private void DrainWakePermits()
    {
        while (_wakeSignal.Wait(TimeSpan.Zero))
        {
            // Consume any queued wake before starting the next pass so the
            // following WaitAsync only fires on a NEW wake.
        }
    }

    // ---------------------------------------------------------------------
    //   One pass
    // ---------------------------------------------------------------------

    /// <summary>
    /// One pass. Returns how many sheets it queued, for the test.
    /// </summary>
    internal async Task<int> PassOnceAsync(CancellationToken ct)
    {
        var eventId = _session.CurrentEventId;
        var watchFolder = _session.CurrentWatchFolder;
        // With no current event or watch folder there is nothing to look up, so the pass does
        // nothing.
        if (eventId is null || watchFolder is null)
        {
            return 0;
        }

        var waiting = _aiPrints.ListWaiting(eventId);
        if (waiting.Count == 0)
        {
            return 0;
        }

        // The switch is read from the event's applied printing settings.
        var aiPrintSwitch = CaptureAiPrintSwitch.Read(_capturePrinting?.GetApplied(eventId));
        // With the switch off, waiting rows stay waiting rather than being skipped, so turning it
        // on later still prints them.
        if (!aiPrintSwitch.On)
        {
            return 0;
        }

        var manifest = await _manifests.ReadAsync(eventId, ct).ConfigureAwait(false);
        // A missing manifest, branding print off or no capture section all leave rows untouched,
        // not skipped.
        if (manifest is null || !manifest.Branding.PrintEnabled || manifest.Capture is not { } capture)
        {
            return 0;
        }

        // A take mode that makes nothing to print leaves every waiting row as it is.
        if (CaptureTakeMode.MakesNothingToPrint(capture))
        {
            return 0;
        }

        var failed = _failures.GetFailedSourceIds(eventId);
        var queued = 0;

        foreach (var row in waiting)
        {
            // Checked per row so a stop doesn't wait for the whole list; a cancel here leaves
            // later rows waiting.
            ct.ThrowIfCancellationRequested();

            var sources = row.Sources.Select(path => SourceOf(eventId, path)).ToList();

            // Sources without a cloud id are dropped from this lookup but still reach the rules
            // through sources.
            var withAiVersion = _lookup.ParentsWithAiVersion(
                eventId,
                [.. sources.Select(source => source.CloudMediaId).OfType<string>()]);

            var verdict = CaptureAiPrintRules.Decide(
                row,
                manifest.Branding,
                capture,
                aiPrintSwitch.Since,
                sources,
                withAiVersion,
                failed);

            switch (verdict.Step)
            {
                case CaptureAiPrintStep.Wait:
                    break;

                case CaptureAiPrintStep.Skip:
                    // A Skip verdict always carries a reason; the rules don't pass a why, so it
                    // logs at information level.
                    Skip(row, verdict.Reason!, why: null);
                    break;

                case CaptureAiPrintStep.Make:
                    if (await MakeAsync(
                        eventId,
                        watchFolder,
                        row,
                        [.. sources.Select(source => source.CloudMediaId)],
                        ct).ConfigureAwait(false))
                    {
                        queued++;
                    }

                    break;
            }
        }

        if (queued > 0)
        {
            // The print worker is woken once per pass, only if at least one sheet went into the
            // queue.
            _printWaker.Wake();
        }

        return queued;
    }

    /// <summary>
    /// What this device knows about one source, for the pure decision. The upload's
    /// state decides NoUpload vs Live.
    /// </summary>
    private CaptureAiPrintSource SourceOf(string eventId, string path)
    {
        var upload = _uploads.TryGetByEventAndPath(eventId, path);
        if (upload is not null)
        {
            return new CaptureAiPrintSource(
                upload.LocalMediaKey,
                upload.CloudMediaId,
                _uploads.IsKeyPermanentlyUnresolvable(eventId, upload.LocalMediaKey));
        }

        return CaptureAiPrintSource.NoUpload;
    }

    private async Task<bool> MakeAsync(
        string eventId,
        string watchFolder,
        CaptureAiPrintRow row,
        IReadOnlyList<string> parents,
        CancellationToken ct)
    {
        // A budget with nothing left skips before the sheet is made; with no budget this check
        // never skips.
        if (_budget?.Standing(eventId).Left == 0)
        {
            Skip(row, "event_limit", why: null);
            return false;
        }

        var result = await _sheet
            .MakeAsync(eventId, watchFolder, row.SessionId, parents, ct)
            .ConfigureAwait(false);

        switch (result)
        {
            case CaptureAiPrintSheetResult.Made made:
            {
                var now = _time.GetUtcNow();
                var printJobId = QueueSheet(eventId, row.SessionId, made.PrintClass, now);
                // A null job id means the budget refused the sheet between the check and the
                // queue, so the row is skipped the same way.
                if (printJobId is not { } queuedId)
                {
                    Skip(row, "event_limit", why: null);
                    return false;
                }

                // The row records the sheet and job only after the queue returned an id, so a
                // queued row always points at a real job.
                _aiPrints.Queue(row.SessionId, made.SheetPath, queuedId, now);
                _log.LogInformation(
                    "Capture: session {SessionId}'s AI print is queued ({Class})",
                    row.SessionId, made.PrintClass);
                return true;
            }

            case CaptureAiPrintSheetResult.NotMade notMade:
                Skip(row, "not_made", notMade.Why);
                return false;

            case CaptureAiPrintSheetResult.NotYet notYet:
                // Logged, not skipped: the row stays waiting for a later pass.
                _log.LogInformation(
                    "Capture: session {SessionId}'s AI print waits: {Why}",
                    row.SessionId, notYet.Why);
                return false;

            default:
                // A new result kind fails the pass loudly rather than leaving the row silently
                // waiting.
                throw new InvalidOperationException("Unknown AI print sheet result " + result.GetType().Name);
        }
    }

    /// <summary>
    /// Queue one AI sheet. Unbudgeted builds take the sheet unconditionally; budgeted
    /// builds take it only while there is room. A full event never creates a row.
    /// </summary>
    private long? QueueSheet(string eventId, string sessionId, string printClass, DateTimeOffset now)
    {
        if (_budget is null)
        {
            return _printQueue.Enqueue(
                eventId,
                CaptureAiPrint.Key(sessionId),
                1,
                printClass,
                now);
        }

        // One sheet is one copy for one session and is never a video.
        var request = new PrintQueueRequest(
            CaptureAiPrint.Key(sessionId),
            1,
            printClass,
            Pieces: 1,
            AutoQueued: false);
        var write = _budget.Queue(eventId, [request]);
        // An empty job id list is how the budget reports no room.
        return write.JobIds.Count > 0 ? write.JobIds[0] : null;
    }

    /// <summary>
    /// One place for both outcomes a row can leave this waiting with, because the
    /// reason string has to reach the queue.
    ///
    /// Logs only when the repository reports a change.
    /// </summary>
    private void Skip(CaptureAiPrintRow row, string reason, string? why)
    {
        // A false return means the row was not changed, so a repeated skip doesn't log again.
        if (!_aiPrints.Skip(row.SessionId, reason, _time.GetUtcNow()))
        {
            return;
        }

        if (why is null)
        {
            _log.LogInformation(
                "Capture: session {SessionId} gets no AI print ({Reason})",
                row.SessionId, reason);
        }
        else
        {
            _log.LogWarning(
                "Capture: session {SessionId}'s AI print couldn't be made ({Reason}): {Why}",
                row.SessionId, reason, why);
        }
    }
}
