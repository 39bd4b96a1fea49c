using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Services;
using SysaVan.Booth.Services.Capture.AiPrint;
using SysaVan.Booth.Services.Capture.NewDesigns;
using SysaVan.Booth.Services.EventSession;
using SysaVan.Booth.Services.Imaging;
using SysaVan.Booth.Services.LocalServer;
using SysaVan.Booth.Services.Storage;
using SysaVan.Booth.Services.Upload;
using SysaVan.Booth.Services.Variants;
using Serilog.Context;

namespace SysaVan.Booth.Services.Print;

/// <summary>
/// Owns server -> local printing. A two-phase pump on its own poll timer:
///
/// <list type="number">
/// <item><b>Dispatch.</b> Claim due rows per event, resolve the local art, classify the
/// artwork's pixels, fan them onto idle eligible printers via <see cref="IPrintJobSubmitter"/>
/// (fire-and-forget spooling) and <c>MarkSpooled</c>. A row waits rather than being rejected
/// when nothing is idle; it fails only past the attempt cap.</item>
/// <item><b>Watch.</b> The rows that are <c>Spooled</c> are resolved against the Windows queue:
/// the job gone means it printed; a job that never leaves times out; a job stuck on a printer
/// that is not ready is moved to an idle printer of the same class. A wake signal released by
/// the "new art / settings changed" hook shortens the wait between ticks.</item>
/// </list>
///
/// <para>Timestamps come from <see cref="TimeProvider"/>.</para>
/// </summary>
public sealed class PrintWorkerHostedService : IHostedService, IAsyncDisposable
{
    public const int DefaultMaxAttempts = 5;
    public const double DefaultBaseBackoffSeconds = 2;
    public const double DefaultMaxBackoffSeconds = 300;
    public const int DefaultTickIntervalMilliseconds = 2000;
    public const int DefaultClaimPerTick = 4;

    /// <summary>
    /// Hard ceiling on one spooled job's residence in the Windows queue. Past it the row fails
    /// as <c>windows_queue_timeout</c> and the Windows job is cancelled: better a lost copy the
    /// guest can reorder than a printer that swallows work forever.
    /// </summary>
    public const int DefaultWatchTimeoutMinutes = 10;

    /// <summary>
    /// Per-copy budget folded into the <see cref="DefaultWatchTimeoutMinutes"/> ceiling. Grows as
    /// <c>Watch Timeout + Watch Per Copy × Copies</c> at its use site.
    /// </summary>
    public const int DefaultWatchPerCopySeconds = 30;

    /// <summary>
    /// Dwell budget for a spooled job whose printer is not ready (or whose state cannot be read).
    /// Past it, with an idle ready printer of the same class available, the worker cancels the
    /// Windows job and re-queues the row so it is dispatched there.
    /// </summary>
    public const int DefaultRerouteAfterSeconds = 60;

    public static readonly TimeSpan SoftRetryDelay = TimeSpan.FromSeconds(5);

    private readonly IPrintQueueRepository _printQueue;
    private readonly IPrinterConfigRepository _printerConfigs;
    private readonly IUploadQueueRepository _uploadQueue;
    private readonly IVariantMediaRepository _variantMedia;
    private readonly IEventSessionService _session;
    private readonly IUploadEngineGate _gate;
    private readonly IEventSessionRepository _sessionRepo;
    private readonly PrintWorkerWakeSignal _externalWake;
    private readonly ISpoolerGateway _spooler;
    private readonly IPrintJobSubmitter _submitter;
    private readonly ITrialWatermarkState _trialWatermark;
    private readonly ITrialStampService _trialStamps;

    /// <summary>
    /// The effective guest-edits directory: the stored paths this worker joins are relative to it.
    /// </summary>
    private readonly string _guestEditsDirectory;

    private readonly ICaptureAiPrintRepository _aiPrints;
    private readonly INewDesignFiles _newDesigns;
    private readonly ILogger<PrintWorkerHostedService> _log;
    private readonly TimeProvider _time;
    private readonly int _maxAttempts;
    private readonly TimeSpan _baseBackoff;
    private readonly TimeSpan _maxBackoff;
    private readonly TimeSpan _tickInterval;
    private readonly int _claimPerTick;
    private readonly TimeSpan _watchTimeout;
    private readonly TimeSpan _watchPerCopy;
    private readonly TimeSpan _rerouteAfter;

    private readonly HashSet<string> _sweptEvents = new(StringComparer.Ordinal);

    /// <summary>
    /// When each spooled row whose printer is not ready was first seen in that state -- the
    /// anchor for the reroute dwell. An entry leaves on the job clearing, timing out, the
    /// printer becoming ready again, or a reroute.
    /// </summary>
    private readonly Dictionary<long, DateTimeOffset> _notReadySince = new();

    /// <summary>
    /// Last dispatch per windows printer name -- the least-recently-dispatched tie-break. Read
    /// and written only inside one tick (the only place that dispatches), so no synchronisation.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _lastDispatchAt = new(StringComparer.OrdinalIgnoreCase);

    private readonly CancellationTokenSource _stopCts = new();
    private readonly SemaphoreSlim _wakeSignal = new(0);
    private Task? _runner;

    public PrintWorkerHostedService(
        IPrintQueueRepository printQueue,
        IPrinterConfigRepository printerConfigs,
        IUploadQueueRepository uploadQueue,
        IVariantMediaRepository variantMedia,
        IEventSessionService session,
        IUploadEngineGate gate,
        IEventSessionRepository sessionRepo,
        PrintWorkerWakeSignal externalWake,
        ISpoolerGateway spooler,
        IPrintJobSubmitter submitter,
        IConfiguration configuration,
        ILogger<PrintWorkerHostedService> log,
        TimeProvider time,
        ITrialWatermarkState? trialWatermark = null,
        ITrialStampService? trialStamps = null,
        IAppPaths? paths = null,
        ICaptureAiPrintRepository? aiPrints = null,
        INewDesignFiles? newDesigns = null)
        : this(
            printQueue,
            printerConfigs,
            uploadQueue,
            variantMedia,
            session,
            gate,
            sessionRepo,
            externalWake,
            spooler,
            submitter,
            log,
            time,
            configuration.GetValue<int?>("Print:MaxAttempts") ?? DefaultMaxAttempts,
            TimeSpan.FromSeconds(configuration.GetValue<double?>("Print:BaseBackoffSeconds") ?? DefaultBaseBackoffSeconds),
            TimeSpan.FromSeconds(configuration.GetValue<double?>("Print:MaxBackoffSeconds") ?? DefaultMaxBackoffSeconds),
            TimeSpan.FromMilliseconds(configuration.GetValue<int?>("Print:TickIntervalMs") ?? DefaultTickIntervalMilliseconds),
            configuration.GetValue<int?>("Print:ClaimPerTick") ?? DefaultClaimPerTick,
            TimeSpan.FromMinutes(configuration.GetValue<int?>("Print:WatchTimeoutMinutes") ?? DefaultWatchTimeoutMinutes),
            TimeSpan.FromSeconds(configuration.GetValue<int?>("Print:WatchPerCopySeconds") ?? DefaultWatchPerCopySeconds),
            TimeSpan.FromSeconds(configuration.GetValue<int?>("Print:RerouteAfterSeconds") ?? DefaultRerouteAfterSeconds),
            trialWatermark,
            trialStamps,
            guestEditsDirectory: paths?.GuestEditsDirectory,
            aiPrints,
            newDesigns)
    {
    }

    internal PrintWorkerHostedService(
        IPrintQueueRepository printQueue,
        IPrinterConfigRepository printerConfigs,
        IUploadQueueRepository uploadQueue,
        IVariantMediaRepository variantMedia,
        IEventSessionService session,
        IUploadEngineGate gate,
        IEventSessionRepository sessionRepo,
        PrintWorkerWakeSignal externalWake,
        ISpoolerGateway spooler,
        IPrintJobSubmitter submitter,
        ILogger<PrintWorkerHostedService> log,
        TimeProvider time,
        int maxAttempts,
        TimeSpan baseBackoff,
        TimeSpan maxBackoff,
        TimeSpan tickInterval,
        int claimPerTick,
        TimeSpan? watchTimeout = null,
        TimeSpan? watchPerCopy = null,
        TimeSpan? rerouteAfter = null,
        ITrialWatermarkState? trialWatermark = null,
        ITrialStampService? trialStamps = null,
        string? guestEditsDirectory = null,
        ICaptureAiPrintRepository? aiPrints = null,
        INewDesignFiles? newDesigns = null)
    {
        _printQueue = printQueue;
        _trialWatermark = trialWatermark!;
        _trialStamps = trialStamps!;
        _guestEditsDirectory = guestEditsDirectory!;
        _aiPrints = aiPrints!;
        _newDesigns = newDesigns!;
        _printerConfigs = printerConfigs;
        _uploadQueue = uploadQueue;
        _variantMedia = variantMedia;
        _session = session;
        _gate = gate;
        _sessionRepo = sessionRepo;
        _externalWake = externalWake;
        _spooler = spooler;
        _submitter = submitter;
        _log = log;
        _time = time;
        // Clamped so a zero or negative setting still allows one attempt; ClaimPerTick below gets
        // the same floor.
        _maxAttempts = Math.Max(1, maxAttempts);
        _baseBackoff = baseBackoff;
        _maxBackoff = maxBackoff;
        _tickInterval = tickInterval;
        _claimPerTick = Math.Max(1, claimPerTick);
        _watchTimeout = watchTimeout ?? TimeSpan.FromMinutes(DefaultWatchTimeoutMinutes);
        _watchPerCopy = watchPerCopy ?? TimeSpan.FromSeconds(DefaultWatchPerCopySeconds);
        _rerouteAfter = rerouteAfter ?? TimeSpan.FromSeconds(DefaultRerouteAfterSeconds);
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // A second start is ignored, so the wake handler is never subscribed twice.
        if (_runner is not null) { return Task.CompletedTask; }
        _externalWake.WakeRequested += OnExternalWake;
        _log.LogInformation("PrintWorker starting; maxAttempts={MaxAttempts} tick={Tick}", _maxAttempts, _tickInterval);
        _runner = Task.Run(() => RunAsync(_stopCts.Token), CancellationToken.None);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _externalWake.WakeRequested -= OnExternalWake;
        _log.LogInformation("PrintWorker stopping");
        try
        {
            _stopCts.Cancel();
            // Releases the wait so the runner sees the cancel at once instead of after the
            // remaining tick interval.
            Wake();
        }
        catch (ObjectDisposedException) { }

        if (_runner is null) { return; }
        try
        {
            await _runner.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { /* stop token fired before the runner exited -- fine */ }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "PrintWorker runner faulted during stop");
        }
    }

    public async ValueTask DisposeAsync()
    {
        try { _stopCts.Cancel(); } catch (ObjectDisposedException) { }
        if (_runner is not null)
        {
            try
            {
                // Dispose waits at most 2 s. A runner still busy after that keeps running against
                // disposed primitives, and Wake swallows ObjectDisposedException for that case.
                await _runner.WaitAsync(TimeSpan.FromSeconds(2), CancellationToken.None).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                _log.LogWarning("PrintWorker runner did not exit within dispose budget; orphaning");
            }
            catch
            {
                // Any other shutdown-race exception is noise on an already-disposing worker.
            }
        }

        _stopCts.Dispose();
        _wakeSignal.Dispose();
    }

    private void OnExternalWake(object? sender, EventArgs e) => Wake();

    private void Wake()
    {
        try { _wakeSignal.Release(); }
        catch (ObjectDisposedException) { }
        catch (SemaphoreFullException) { }
    }

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                Tick(ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "PrintWorker tick threw -- continuing");
            }

            // Wake requests raised during the tick are discarded, so the next wait lasts the full
            // tick interval unless a new wake arrives after this point. Without the drain, a burst
            // of releases would run several ticks back to back.
            DrainWakePermits();
            using var tickCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            tickCts.CancelAfter(_tickInterval);
            try
            {
                // A wake permit ends the wait early. When the timeout fires instead, the exception
                // is swallowed and the loop ticks again; only the stop token breaks out.
                await _wakeSignal.WaitAsync(tickCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                if (ct.IsCancellationRequested) { break; }
            }
        }
    }

    private void DrainWakePermits()
    {
        while (_wakeSignal.Wait(TimeSpan.Zero)) { }
    }

    private void Tick(CancellationToken ct)
    {
        var targets = _gate.GetDrainTargets(CarryoverKind.Print);
        if (targets.IsEmpty) { return; }

        // Live events use the session's current print configs; carryover events use the ones
        // recorded for them. Resolved once per tick so the dispatch and the watch phase agree on
        // who is in the run.
        var allConfigs = _printerConfigs.ListAll();
        var enabledConfigs = allConfigs.Where(c => c.Enabled).ToList();
        var configsById = allConfigs.ToDictionary(c => c.Id);
        var effectiveByEvent = new Dictionary<string, IReadOnlyList<PrinterConfig>>(StringComparer.Ordinal);
        foreach (var eventId in targets.OrderedEventIds())
        {
            var ids = targets.IsCarryover(eventId) ? _sessionRepo.GetPrintConfigIds(eventId) : _session.CurrentPrintConfigIds;
            effectiveByEvent[eventId] = PrintRunSelection.EffectiveConfigs(ids, enabledConfigs);
        }

        // WATCH first, so a printer whose Windows queue still holds a job is off the dispatch
        // menu further down this tick. Reporting occupancy only from the dispatch phase ("my own
        // row is Printing") means a spooled row does NOT count as busy -- the instant its
        // dispatcher moves on, a second job lands in the printer's Windows queue and waits behind
        // the first.
        var busyPrinters = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Watch runs for every event before any dispatch, so busyPrinters already holds every
        // printer with a spooled job from any event by the time rows are claimed.
        foreach (var eventId in targets.OrderedEventIds())
        {
            WatchSpooled(eventId, effectiveByEvent[eventId], configsById, busyPrinters);
        }

        var freeByPrinter = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        foreach (var eventId in targets.OrderedEventIds())
        {
            // Interrupted rows are swept back to queued once per event per process lifetime, on
            // the first tick that sees the event, before its first claim.
            if (_sweptEvents.Add(eventId)) { SweepEvent(eventId); }
            var effectiveConfigs = effectiveByEvent[eventId];
            var distinctPrinters = effectiveConfigs.Select(c => c.WindowsPrinterName).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            IReadOnlyList<PrintQueueRow> due = Array.Empty<PrintQueueRow>();
            if (_printQueue.CountActive(eventId) > 0)
            {
                // Only classes that have a routable printer IDLE right now -- the FULL effective
                // run, so a fleet of all-strip (or all-standard) printers is never drowned behind
                // the other class's backlog.
                var runnableClasses = effectiveConfigs
                    .Where(c => !busyPrinters.Contains(c.WindowsPrinterName) && IsFree(c.WindowsPrinterName, freeByPrinter))
                    .Select(c => c.IsStripConfig ? "strip" : "standard")
                    .Distinct(StringComparer.Ordinal)
                    .ToArray();
                if (runnableClasses.Length > 0)
                {
                    // Claims at least one row per distinct printer in the run, so a fleet larger
                    // than ClaimPerTick can fill every idle printer in one tick. With ClaimPerTick
                    // 4 and six printers, six rows are claimed.
                    due = _printQueue.ClaimDue(eventId, Math.Max(_claimPerTick, distinctPrinters), _time.GetUtcNow(), runnableClasses);
                }
            }

            // A carryover event is reported drained only when nothing is active and nothing is
            // retryable. A tick that merely found no idle printer also lands here and is covered
            // by the count checks.
            if (due.Count == 0)
            {
                // A carryover event whose active and retryable rows are all drained reports
                // itself to the engine gate.
                if (targets.IsCarryover(eventId) && _printQueue.CountActive(eventId) == 0 && _printQueue.CountRetryableFailed(eventId) == 0)
                {
                    _gate.OnCarryoverDrained(CarryoverKind.Print, eventId);
                }
                continue;
            }

            foreach (var row in due)
            {
                // Rows already claimed but not reached before shutdown are put back without
                // penalty, so stopping the worker costs no attempts.
                if (ct.IsCancellationRequested)
                {
                    _printQueue.RearmWithoutPenalty(row.Id, _time.GetUtcNow(), "shutdown_abandon", _time.GetUtcNow());
                    continue;
                }

                ProcessRowSafely(row, effectiveConfigs, busyPrinters, ct);
            }
        }
    }

    /// <summary>
    /// The WATCH phase: resolve every <c>Spooled</c> row against its printer's Windows queue.
    /// A row whose config is gone is completed; a job no longer present in the queue means the
    /// row printed; a job that outlives the watch window is cancelled and failed as
    /// <c>windows_queue_timeout</c>; otherwise the row is offered to <see cref="TryReroute"/>.
    /// </summary>
    private void WatchSpooled(
        string eventId,
        IReadOnlyList<PrinterConfig> effectiveConfigs,
        IReadOnlyDictionary<long, PrinterConfig> configsById,
        HashSet<string> busyPrinters)
    {
        var spooled = _printQueue.ListSpooled(eventId);
        if (spooled.Count == 0) { return; }

        // Mark up front so the dispatch phase treats these printers as in flight.
        foreach (var row in spooled)
        {
            // Printers are marked busy before any row is resolved, so a printer stays off the
            // dispatch menu while it still holds another spooled row that has not been checked
            // yet.
            if (row.PrinterConfigId is { } cid && configsById.TryGetValue(cid, out var spoolConfig))
            {
                busyPrinters.Add(spoolConfig.WindowsPrinterName);
            }
        }

        foreach (var row in spooled)
        {
            // A spooled row whose printer config has been deleted cannot be looked up in any
            // queue, so it is closed as done rather than left spooled forever.
            if (row.PrinterConfigId is not { } configId || !configsById.TryGetValue(configId, out var config))
            {
                _printQueue.MarkDone(row.Id, _time.GetUtcNow());
                _notReadySince.Remove(row.Id);
                continue;
            }

            var documentName = BuildDocumentName(row);
            var present = _spooler.IsJobPresent(config.WindowsPrinterName, documentName);
            // Only a definite false counts as printed. A null result (queue unreadable) falls
            // through to the timeout and reroute checks, so an unreadable queue never completes a
            // row.
            if (present == false)
            {
                _log.LogInformation(
                    "PrintWorker: row {RowId} cleared the Windows queue on {Printer} -- done",
                    row.Id, config.WindowsPrinterName);
                _printQueue.MarkDone(row.Id, _time.GetUtcNow());
                _notReadySince.Remove(row.Id);
                busyPrinters.Remove(config.WindowsPrinterName);
                continue;
            }

            // Last resort: a job that never leaves means a printer we could not fix (jammed
            // media, hard fault, lost network path) is holding it. Cancel the Windows job and
            // surface the copy as a failure the guest can reorder.
            var now = _time.GetUtcNow();
            // The window grows with the copy count, because a multi-copy job legitimately stays in
            // the queue longer. With the defaults, 3 copies give 10 min + 3 × 30 s = 11.5 min.
            var watchWindow = _watchTimeout + _watchPerCopy * row.Copies;
            // Measured from UpdatedAt, which MarkSpooled sets at dispatch. Anything else that
            // touches the row moves the start of the window.
            if (now - row.UpdatedAt >= watchWindow)
            {
                var cancelled = _spooler.TryCancelJob(config.WindowsPrinterName, documentName);
                _log.LogWarning(
                    "PrintWorker: row {RowId} wedged on {Printer} for over {Window} -- failing with windows_queue_timeout (Windows job cancelled: {Cancelled})",
                    row.Id, config.WindowsPrinterName, watchWindow, cancelled);
                _printQueue.MarkFailed(row.Id, "windows_queue_timeout", now);
                _notReadySince.Remove(row.Id);
                busyPrinters.Remove(config.WindowsPrinterName);
                continue;
            }

            if (TryReroute(row, config, documentName, effectiveConfigs, busyPrinters, now))
            {
                // Frees the stuck printer's name for this tick's dispatch. Its row is re-queued,
                // and the cancelled job no longer holds it from the worker's point of view.
                busyPrinters.Remove(config.WindowsPrinterName);
            }
        }
    }

    /// <summary>
    /// Mid-run fallback: a spooled row whose printer has been NOT READY (or unreadable) longer
    /// than the dwell budget, while an IDLE ready printer of the same class is routable, cancels
    /// the Windows job and is re-queued without penalty so the dispatcher can send it there.
    /// The dwell opens the moment a not-ready state is FIRST observed and closes as soon as the
    /// printer reports ready again.
    /// </summary>
    private bool TryReroute(PrintQueueRow row, PrinterConfig config, string documentName, IReadOnlyList<PrinterConfig> effectiveConfigs, HashSet<string> busyPrinters, DateTimeOffset now)
    {
        var snapshot = _spooler.TryGetQueueSnapshot(config.WindowsPrinterName);
        if (snapshot is not null && snapshot.State == PrinterReachability.Ready)
        {
            _notReadySince.Remove(row.Id);
            return false;
        }

        // The first not-ready sighting only starts the dwell. A reroute therefore needs at least
        // two ticks and at least _rerouteAfter between them. A null snapshot counts as not ready
        // here.
        if (!_notReadySince.TryGetValue(row.Id, out var since))
        {
            _notReadySince[row.Id] = now;
            return false;
        }

        var stuckFor = now - since;
        if (stuckFor < _rerouteAfter) { return false; }

        var printerClass = config.IsStripConfig ? PrintClass.Strip : PrintClass.Standard;
        // The alternative must pass the same test as dispatch: a different printer, the same
        // class, not busy this tick, an empty queue and Ready. Otherwise the re-queued row would
        // just wait again.
        var alternative = effectiveConfigs.FirstOrDefault(c =>
            !string.Equals(c.WindowsPrinterName, config.WindowsPrinterName, StringComparison.OrdinalIgnoreCase)
            && AcceptsClass(c, printerClass)
            && !busyPrinters.Contains(c.WindowsPrinterName)
            && _spooler.TryGetQueueSnapshot(c.WindowsPrinterName) is { } s
            && s.Jobs == 0
            && s.State == PrinterReachability.Ready);
        if (alternative is null) { return false; }

        // Cancel first: re-spooling while the stale job is still visible could hand the guest
        // two printed copies once the original printer comes back.
        var cancelled = _spooler.TryCancelJob(config.WindowsPrinterName, documentName);
        _log.LogWarning(
            "PrintWorker: row {RowId} stuck on {Printer} ({State}) for {StuckFor} with {Alternative} idle -- re-routing (Windows job cancelled: {Cancelled}); a printer that only ran out of media may still print the buffered sheet on reload",
            row.Id, config.WindowsPrinterName, snapshot?.State.ToString() ?? "unreadable", stuckFor, alternative.WindowsPrinterName, cancelled);
        // The row is re-armed due now and no attempt is charged, because the fault belongs to the
        // printer and not to the row.
        _printQueue.RearmWithoutPenalty(row.Id, now, "rerouted_from: " + config.WindowsPrinterName, now);
        _notReadySince.Remove(row.Id);
        return true;
    }

    /// <summary>
    /// The Windows spool job's document name: <c>"SysaVan #&lt;id&gt; &lt;media key&gt;"</c> --
    /// the queue-row identity plus the art identity, used to find and cancel the job in the
    /// Windows queue.
    /// </summary>
    internal static string BuildDocumentName(PrintQueueRow row) =>
        $"SysaVan #{row.Id} {row.LocalMediaKey}";

    private void ProcessRowSafely(PrintQueueRow row, IReadOnlyList<PrinterConfig> enabledConfigs, HashSet<string> busyPrinters, CancellationToken ct)
    {
        using var eventScope = LogContext.PushProperty("EventId", row.EventId);
        using var rowScope = LogContext.PushProperty("PrintQueueId", row.Id);
        try
        {
            ProcessRow(row, enabledConfigs, busyPrinters);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            try { _printQueue.RearmWithoutPenalty(row.Id, _time.GetUtcNow(), "shutdown_abandon", _time.GetUtcNow()); }
            catch (Exception squash) { _log.LogWarning(squash, "PrintWorker: failed to re-arm row on shutdown"); }
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "PrintWorker: unhandled exception while processing row {RowId}", row.Id);
            ApplyTransientFailure(row, "unhandled: " + ex.GetType().Name);
        }
    }

    private void ProcessRow(PrintQueueRow row, IReadOnlyList<PrinterConfig> enabledConfigs, HashSet<string> busyPrinters)
    {
        _log.LogInformation(
            "PrintWorker: processing row {RowId} (key={Key} copies={Copies} attempt {Attempt}/{Max})",
            row.Id, row.LocalMediaKey, row.Copies, row.Attempts + 1, _maxAttempts);

        // 1. Resolve the art: an AI-print sheet, a new design, an upload row by key, else a
        // variant by key, else a PERMANENT failure.
        var mediaPath = ResolveMediaPath(row, out var unknownKey);
        if (unknownKey)
        {
            _log.LogError("PrintWorker: row {RowId} key {Key} is unknown -- failing permanently", row.Id, row.LocalMediaKey);
            _printQueue.MarkFailed(row.Id, "unknown_media_key", _time.GetUtcNow());
            return;
        }

        if (mediaPath is null || !File.Exists(mediaPath))
        {
            ApplyTransientFailure(row, "media_file_unavailable");
            return;
        }

        Bitmap bitmap;
        try
        {
            bitmap = new Bitmap(mediaPath);
        }
        catch (Exception ex)
        {
            ApplyTransientFailure(row, "decode_failed: " + ex.GetType().Name);
            return;
        }

        using (bitmap)
        {
            // 2. Classify the pixels and pick an enabled config of that class.
            var printClass = PrintClassifier.Classify(bitmap.Width, bitmap.Height);
            var eligible = enabledConfigs.Where(c => AcceptsClass(c, printClass)).ToList();
            if (eligible.Count == 0)
            {
                // Rows queue even with nothing enabled; a class without a printer waits.
                _log.LogWarning("PrintWorker: row {RowId} class {Class} has no enabled config -- soft retry", row.Id, printClass);
                _printQueue.RearmWithoutPenalty(row.Id, _time.GetUtcNow() + SoftRetryDelay, "no_enabled_config_for_class", _time.GetUtcNow());
                return;
            }

            // 3. Fan onto IDLE eligible printers: a printer is free only when this tick has no
            // active row (busyPrinters) AND the Windows queue holds no job at all AND it reports
            // Ready. Among free ones the least-recently-dispatched wins.
            PrinterConfig? target = null;
            // MaxValue is never compared while target is null. MinValue stands for "never
            // dispatched" below, so a printer that has never been used wins over any that has.
            var targetLastDispatched = DateTimeOffset.MaxValue;
            var anyReadyButBusy = false;
            foreach (var c in eligible)
            {
                if (busyPrinters.Contains(c.WindowsPrinterName))
                {
                    _log.LogDebug("PrintWorker: config {Config} ineligible (its printer already has a job in flight)", c.Name);
                    // Busy here means a job is in flight from this tick or from a spooled row,
                    // which is still a routable printer, so the row retries immediately rather
                    // than after the delay.
                    anyReadyButBusy = true;
                    continue;
                }

                var snapshot = _spooler.TryGetQueueSnapshot(c.WindowsPrinterName);
                if (snapshot is not null && snapshot.Jobs == 0 && snapshot.State == PrinterReachability.Ready)
                {
                    var lastDispatched = _lastDispatchAt.TryGetValue(c.WindowsPrinterName, out var t) ? t : DateTimeOffset.MinValue;
                    if (target is null || lastDispatched < targetLastDispatched)
                    {
                        target = c;
                        targetLastDispatched = lastDispatched;
                    }
                    continue;
                }

                // Records that at least one eligible printer is Ready but has jobs queued. That
                // makes the rearm below due immediately instead of after the soft delay.
                anyReadyButBusy |= snapshot is not null && snapshot.State == PrinterReachability.Ready;
                _log.LogDebug(
                    "PrintWorker: config {Config} ({Printer}) ineligible (jobs={Jobs} state={State})",
                    c.Name, c.WindowsPrinterName, snapshot?.Jobs.ToString(CultureInfo.InvariantCulture) ?? "unreadable", snapshot?.State.ToString() ?? "unreadable");
            }

            if (target is null)
            {
                // A READY printer is only busy -> retry right away so copies go out
                // back-to-back; ALL printers unroutable -> the soft delay. Neither case charges
                // an attempt.
                var now = _time.GetUtcNow();
                _printQueue.RearmWithoutPenalty(
                    row.Id,
                    anyReadyButBusy ? now : now + SoftRetryDelay,
                    "printers_busy_or_unreachable",
                    now);
                return;
            }

            // 4. Cancel guard BEFORE sending: a guest cancel may have landed while this row was
            //    claimed, and submitting now would queue a physical print for withdrawn work.
            if (_printQueue.GetById(row.Id)?.Status != PrintQueueStatus.Printing)
            {
                _log.LogInformation("PrintWorker: row {RowId} was cancelled while claimed -- not sending it", row.Id);
                return;
            }

            // Fire-and-forget: one job in the printer's Windows queue, whatever the copy count.
            try
            {
                _submitter.Submit(target, row.Copies, bitmap, BuildDocumentName(row));
            }
            catch (PrintSubmitException env) when (env.Environmental)
            {
                _log.LogWarning(env, "PrintWorker: environmental submit failure on row {RowId} -- soft retry", row.Id);
                _printQueue.RearmWithoutPenalty(row.Id, _time.GetUtcNow() + SoftRetryDelay, env.Message, _time.GetUtcNow());
                return;
            }
            catch (PrintSubmitException ex)
            {
                ApplyTransientFailure(row, "submit_failed: " + ex.Message);
                return;
            }

            _log.LogInformation(
                "PrintWorker: row {RowId} spooled to {Printer} via config {Config} ({Copies} copies) -- watching for completion",
                row.Id, target.WindowsPrinterName, target.Name, row.Copies);
            // The row is marked spooled only after Submit returns. If MarkSpooled throws, the job
            // is already in the Windows queue while the row takes a transient failure and is
            // dispatched again.
            _printQueue.MarkSpooled(row.Id, target.Id, _time.GetUtcNow());
            busyPrinters.Add(target.WindowsPrinterName);
            // Stamped only on a successful submit, so failed sends do not move a printer down the
            // least-recently-dispatched order.
            _lastDispatchAt[target.WindowsPrinterName] = _time.GetUtcNow();
        }
    }

    /// <summary>
    /// Resolve a queue row's local media file: an AI-print sheet, a new design, an upload row or
    /// a variant. An unknown key also reports <paramref name="unknownKey"/> so the caller can
    /// classify a genuinely-gone key as a permanent failure; a known key whose file is currently
    /// unavailable (no watch folder, a path outside its root, a variant whose parent left the
    /// watch folder) returns null with <paramref name="unknownKey"/> false -- transient, and retried.
    /// </summary>
    private string? ResolveMediaPath(PrintQueueRow row, out bool unknownKey)
    {
        unknownKey = false;

        // A held AI photo / guest edit: the rendered print SHEET, not a watch-folder file.
        var aiSession = CaptureAiPrint.SessionOf(row.LocalMediaKey);
        if (aiSession is not null)
        {
            return ResolveAiPrintSheet(row, aiSession, out unknownKey);
        }

        // A "new design" print is its own art, living in the per-event new-designs directory --
        // not a watch-folder file and not a catalog variant.
        if (NewDesign.IsKey(row.LocalMediaKey))
        {
            var designPath = _newDesigns?.PathOf(row.EventId, row.LocalMediaKey);
            if (designPath is null) { unknownKey = true; return null; }
            // New designs stamp under their version key, so a changed design file gets a fresh
            // stamp instead of reusing a stale one.
            return TrialStampedOrOriginal(
                row, designPath, "image/jpeg",
                () => NewDesign.VersionKey(designPath));
        }

        var uploadRow = _uploadQueue.TryGetByEventAndKey(row.EventId, row.LocalMediaKey);
        if (uploadRow is not null)
        {
            if (uploadRow.IsGuestEdit)
            {
                // Guest-edit renders live under the guest-edits directory.
                return _guestEditsDirectory is null
                    ? null
                    : SafePathResolver.ResolveStoredAbsoluteWithinRoot(_guestEditsDirectory, uploadRow.FilePath);
            }

            var watchFolder = WatchFolderOf(row.EventId);
            if (watchFolder is null) { return null; }
            var resolved = SafePathResolver.ResolveStoredAbsoluteWithinRoot(watchFolder, uploadRow.FilePath);
            return resolved is null
                ? null
                : TrialStampedOrOriginal(row, uploadRow, resolved);
        }

        var variant = _variantMedia.TryGetByKey(row.EventId, row.LocalMediaKey);
        if (variant is not null)
        {
            // Resolve the parent to confirm it sits INSIDE the current watch folder (and to be
            // told apart from an unknown key below).
            var watchFolder = WatchFolderOf(row.EventId);
            // A variant whose parent is outside the current watch folder is known but unavailable.
            // It returns null, which is retried, rather than being marked as an unknown key.
            if (watchFolder is null || !_variantMedia.IsParentInWatchFolder(row.EventId, variant.ParentMediaId, watchFolder))
            {
                return null;
            }

            return variant.CachePath;
        }

        unknownKey = true;
        return null;
    }

    /// <summary>
    /// The AI-print sheet: the held session must still exist and still belong to the row's
    /// event, and its sheet file must resolve under the event's <c>originals</c> folder.
    /// </summary>
    private string? ResolveAiPrintSheet(PrintQueueRow row, string sessionId, out bool unknownKey)
    {
        var held = _aiPrints?.TryGet(sessionId);
        // A session that is missing, has no sheet, or belongs to another event is treated as an
        // unknown key, so the row fails permanently.
        if (held is null || held.SheetPath is null
            || !string.Equals(held.EventId, row.EventId, StringComparison.Ordinal))
        {
            unknownKey = true;
            return null;
        }
        unknownKey = false;

        var watchFolder = WatchFolderOf(row.EventId);
        return watchFolder is null
            ? null
            : SafePathResolver.ResolveStoredAbsoluteWithinRoot(Path.Combine(watchFolder, "originals"), held.SheetPath);
    }

    /// <summary>
    /// The trial control's paint gate: while the control is on, substitute the provider's
    /// stamped copy of the artwork for the print spool. <see langword="null"/> (stamp
    /// unavailable) falls back to the original -- never a blank page or a refused print.
    /// </summary>
    private string TrialStampedOrOriginal(PrintQueueRow row, UploadQueueRow original, string originalPath)
        => TrialStampedOrOriginal(row, originalPath, original.ContentType, () => row.LocalMediaKey);

    private string TrialStampedOrOriginal(PrintQueueRow row, string path, string contentType,
        Func<string> stampKey)
    {
        if (_trialWatermark?.IsOn != true || _trialStamps is null || !File.Exists(path))
        {
            return path;
        }

        // The stamp key is the ART's identity (the version key for new designs, the queue key
        // for uploads).
        var stamped = _trialStamps.GetOrCreateAsync(
                row.EventId, stampKey(), path, contentType, CancellationToken.None)
            .GetAwaiter().GetResult();
        return stamped?.Path ?? path;
    }

    private static bool AcceptsClass(PrinterConfig config, PrintClass printClass)
        => printClass == PrintClass.Strip ? config.IsStripConfig : !config.IsStripConfig;

    /// <summary>
    /// "Is this printer free to dispatch to?" -- 0 jobs in its Windows queue AND READY. Cached
    /// per tick in <paramref name="freeByPrinter"/>.
    /// </summary>
    private bool IsFree(string windowsPrinterName, Dictionary<string, bool> freeByPrinter)
    {
        if (!freeByPrinter.TryGetValue(windowsPrinterName, out var free))
        {
            var snapshot = _spooler.TryGetQueueSnapshot(windowsPrinterName);
            free = snapshot is not null && snapshot.Jobs == 0 && snapshot.State == PrinterReachability.Ready;
            freeByPrinter[windowsPrinterName] = free;
        }

        return free;
    }

    private void ApplyTransientFailure(PrintQueueRow row, string reason)
    {
        // Attempts count from the stored value plus this failure. With the default cap of 5, the
        // fifth transient failure fails the row for good.
        var newAttempts = row.Attempts + 1;
        if (newAttempts >= _maxAttempts)
        {
            _log.LogError(
                "PrintWorker: row {RowId} exhausted retry budget ({Attempts}/{Max}) -- marking failed (last reason: {Reason})",
                row.Id, newAttempts, _maxAttempts, reason);
            _printQueue.MarkFailed(row.Id, "retry_budget_exhausted: " + reason, _time.GetUtcNow());
            return;
        }

        var backoff = ComputeBackoff(newAttempts);
        var retryAt = _time.GetUtcNow() + backoff;
        _log.LogWarning(
            "PrintWorker: row {RowId} transient failure ({Reason}); attempt {Attempt}/{Max}, retry in {Backoff}",
            row.Id, reason, newAttempts, _maxAttempts, backoff);
        _printQueue.RearmForRetry(row.Id, newAttempts, retryAt, reason, _time.GetUtcNow());
    }

    private TimeSpan ComputeBackoff(int attempts)
    {
        // Full jitter: the delay is uniform between zero and min(base × 2^(attempts−1), max). With
        // the defaults, attempt 3 waits up to 8 s, and from attempt 9 on it waits up to 300 s.
        var uncappedSeconds = _baseBackoff.TotalSeconds * Math.Pow(2, attempts - 1);
        var capped = Math.Min(uncappedSeconds, _maxBackoff.TotalSeconds);
        return TimeSpan.FromSeconds(Random.Shared.NextDouble() * capped);
    }

    private string? WatchFolderOf(string eventId)
        => string.Equals(eventId, _session.CurrentEventId, StringComparison.Ordinal)
            ? _session.CurrentWatchFolder ?? _sessionRepo.GetWatchFolder(eventId)
            : _sessionRepo.GetWatchFolder(eventId);

    private void SweepEvent(string eventId)
    {
        try
        {
            var recovered = _printQueue.SweepInterruptedToQueued(eventId, Array.Empty<long>(), _time.GetUtcNow());
            if (recovered > 0)
            {
                _log.LogInformation("Recovery sweep: requeued {Count} interrupted print rows for event {EventId}", recovered, eventId);
            }
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Recovery sweep failed for print queue (event {EventId})", eventId);
        }
    }
}
