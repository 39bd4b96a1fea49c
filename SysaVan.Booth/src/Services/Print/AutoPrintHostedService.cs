using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services.Capture;
using SysaVan.Booth.Services.Capture.NewDesigns;
using SysaVan.Booth.Services.EventSession;
using SysaVan.Booth.Services.Media;
using SysaVan.Booth.Services.Storage;
using SysaVan.Booth.Services.Sync;
using SysaVan.Booth.Services.Variants;

namespace SysaVan.Booth.Services.Print;

/// <summary>
/// Tick-driven auto-print worker. Strictly additive: it only queues print
/// jobs via <see cref="IPrintQueueRepository.Enqueue"/> (or the event's print
/// budget) and never coordinates with the uploaders.
/// </summary>
public sealed class AutoPrintHostedService : IHostedService, IAsyncDisposable
{
    public const int DefaultTickIntervalSeconds = 30;

    private readonly IMediaFeedSignal _feed;
    private readonly AutoPrintWakeSignal _externalWake;
    private readonly IEventSessionService _session;
    private readonly IPrinterConfigRepository _printerConfigs;
    private readonly IPrintQueueRepository _printQueue;
    private readonly IUploadQueueRepository _uploads;
    private readonly IVariantMediaRepository _variants;
    private readonly ISyncManifestStore _manifestStore;
    private readonly IPrintWorkerWaker _printWaker;
    private readonly ILogger<AutoPrintHostedService> _log;
    private readonly TimeProvider _time;
    private readonly TimeSpan _tickInterval;
    private readonly CancellationTokenSource _stopCts = new();
    /// <summary>
    /// The semaphore starts with zero permits. Each Wake adds one, and RunAsync drains them all
    /// before each sweep.
    /// </summary>
    private readonly SemaphoreSlim _wakeSignal = new(initialCount: 0);
    private readonly ICaptureEventPrinting? _capturePrinting;
    private readonly IEventPrintBudget? _budget;

    private Task? _runner;
    private Action<MediaAddedEvent>? _addedHandler;
    private Action<WatchFolderChangedEvent>? _folderHandler;
    private EventHandler? _sessionHandler;
    private EventHandler? _wakeHandler;

    public AutoPrintHostedService(
        IMediaFeedSignal feed,
        AutoPrintWakeSignal externalWake,
        IEventSessionService session,
        IPrinterConfigRepository printerConfigs,
        IPrintQueueRepository printQueue,
        IUploadQueueRepository uploads,
        IVariantMediaRepository variants,
        ISyncManifestStore manifestStore,
        IPrintWorkerWaker printWaker,
        IConfiguration configuration,
        ILogger<AutoPrintHostedService> log,
        TimeProvider time,
        ICaptureEventPrinting? capturePrinting = null,
        IEventPrintBudget? budget = null)
        : this(feed, externalWake, session, printerConfigs, printQueue, uploads,
            variants, manifestStore, printWaker, log, time,
            TimeSpan.FromSeconds(configuration.GetValue<int?>("AutoPrint:TickIntervalSeconds") ?? DefaultTickIntervalSeconds),
            capturePrinting, budget)
    {
    }

    /// <summary>
    /// Test seam: explicit <paramref name="tickInterval"/>, so a test can
    /// drive <see cref="SweepOnceAsync"/>/<see cref="StopAsync"/>/
    /// <see cref="DisposeAsync"/> on a tiny interval without configuring
    /// <c>AutoPrint:TickIntervalSeconds</c>.
    /// </summary>
    internal AutoPrintHostedService(
        IMediaFeedSignal feed,
        AutoPrintWakeSignal externalWake,
        IEventSessionService session,
        IPrinterConfigRepository printerConfigs,
        IPrintQueueRepository printQueue,
        IUploadQueueRepository uploads,
        IVariantMediaRepository variants,
        ISyncManifestStore manifestStore,
        IPrintWorkerWaker printWaker,
        ILogger<AutoPrintHostedService> log,
        TimeProvider time,
        TimeSpan tickInterval,
        ICaptureEventPrinting? capturePrinting = null,
        IEventPrintBudget? budget = null)
    {
        _feed = feed;
        _externalWake = externalWake;
        _session = session;
        _printerConfigs = printerConfigs;
        _printQueue = printQueue;
        _uploads = uploads;
        _variants = variants;
        _manifestStore = manifestStore;
        _printWaker = printWaker;
        _log = log;
        _time = time;
        _tickInterval = tickInterval;
        _capturePrinting = capturePrinting;
        _budget = budget;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // StartAsync is idempotent. A second call does not subscribe the handlers twice or start a
        // second runner.
        if (_runner is not null)
        {
            return Task.CompletedTask;
        }

        _addedHandler = _ => Wake();
        _folderHandler = _ => Wake();
        _sessionHandler = (_, _) => Wake();
        _wakeHandler = (_, _) => Wake();
        _feed.Added += _addedHandler;
        _feed.WatchFolderChanged += _folderHandler;
        _session.StateChanged += _sessionHandler;
        _externalWake.WakeRequested += _wakeHandler;

        _log.LogInformation("AutoPrint starting; tick={Tick}", _tickInterval);
        // The runner is passed CancellationToken.None so it always starts. Its lifetime is tied to
        // _stopCts, not to the host's startup token.
        _runner = Task.Run(() => RunAsync(_stopCts.Token), CancellationToken.None);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (_addedHandler is not null)
        {
            try { _feed.Added -= _addedHandler; } catch { }
            _addedHandler = null;
        }
        if (_folderHandler is not null)
        {
            try { _feed.WatchFolderChanged -= _folderHandler; } catch { }
            _folderHandler = null;
        }
        if (_sessionHandler is not null)
        {
            try { _session.StateChanged -= _sessionHandler; } catch { }
            _sessionHandler = null;
        }
        if (_wakeHandler is not null)
        {
            try { _externalWake.WakeRequested -= _wakeHandler; } catch { }
            _wakeHandler = null;
        }

        _log.LogInformation("AutoPrint stopping");
        try
        {
            // Cancelling ends any pending wait through the linked token. Wake also releases a
            // permit in case the runner is between the sweep and the wait.
            _stopCts.Cancel();
            Wake();
        }
        catch (ObjectDisposedException)
        {
            /* already disposed */
        }

        if (_runner is null)
        {
            return;
        }

        try
        {
            // The wait is limited by the host's stop token. If that token fires first, the runner
            // is left running, and DisposeAsync waits for it again.
            await _runner.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            /* host's stop budget elapsed; DisposeAsync observes the real exit. */
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "AutoPrint runner faulted during stop");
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
            /* already disposed by an explicit StopAsync path */
        }

        if (_runner is not null)
        {
            try
            {
                // Dispose waits at most 2 seconds. After that the runner is abandoned, and the
                // token source and semaphore below are disposed regardless.
                await _runner.WaitAsync(TimeSpan.FromSeconds(2), CancellationToken.None).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                _log.LogWarning("AutoPrint runner did not exit within dispose budget; orphaning");
            }
            catch
            {
                /* runner already faulted */
            }
        }

        // The runner has exited or been abandoned at this point. A Wake arriving after this lands
        // in the ObjectDisposedException catch.
        _stopCts.Dispose();
        _wakeSignal.Dispose();
    }

    private void Wake()
    {
        try
        {
            _wakeSignal.Release();
        }
        catch (ObjectDisposedException)
        {
            /* shutdown */
        }
        catch (SemaphoreFullException)
        {
            /* a pending sweep-request is already queued, which is the whole
               point: coalesce. */
        }
    }

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // Any wakes that piled up before this sweep are dropped, because the sweep about to
            // run covers them. A wake that arrives during the sweep leaves a permit behind, so the
            // next wait returns at once and another sweep follows. A burst of new media therefore
            // costs at most one extra sweep.
            DrainWakePermits();
            try
            {
                await SweepOnceAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "AutoPrint sweep threw -- continuing");
            }

            // Wait for the next wake (new media, a session change or an
            // external request) or for the safety-net tick interval --
            // whichever comes first.
            using var tickCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source fires on either stop or the tick interval. With the default of 30
            // seconds, a quiet station still sweeps every 30 seconds.
            tickCts.CancelAfter(_tickInterval);
            try
            {
                await _wakeSignal.WaitAsync(tickCts.Token).ConfigureAwait(false);
                // Woke on a change: loop straight back around and sweep.
            }
            catch (OperationCanceledException)
            {
                // The catch block can't tell from the exception which token fired, so this check
                // decides. A stop request ends the loop; a tick timeout loops back and sweeps.
                if (ct.IsCancellationRequested)
                {
                    break;
                }

                // Timeout (the safety-net tick) -- loop back around and sweep.
            }
        }
    }

    private void DrainWakePermits()
    {
        while (_wakeSignal.Wait(TimeSpan.Zero))
        {
            // Drain.
        }
    }

    /// <summary>
    /// One sweep: if an event is active, its manifest is Print-enabled and at
    /// least one effective printer config exists, queue every unprinted file
    /// and transform in the current watch folder that the event's choices
    /// want and the printers' geometry accepts. Exposed for testing the
    /// gating logic without spinning up the hosted service.
    /// </summary>
    internal async Task<int> SweepOnceAsync(CancellationToken ct)
    {
        // Both the event id and the watch folder must be set. If either is null the sweep queues
        // nothing and returns 0.
        var eventId = _session.CurrentEventId;
        var watchFolder = _session.CurrentWatchFolder;
        if (eventId is null || watchFolder is null)
        {
            return 0;
        }

        // The printer set is resolved per run: the picked config ids, else
        // the enabled configs.
        var effective = PrintRunSelection.EffectiveConfigs(
            _session.CurrentPrintConfigIds, _printerConfigs.ListEnabled());
        // With no picked and no enabled printer config, nothing can print, so the manifest is
        // never read.
        if (effective.Count == 0)
        {
            return 0;
        }

        var manifest = await _manifestStore.ReadAsync(eventId, ct).ConfigureAwait(false);
        // A missing manifest is treated the same as printing turned off.
        if (manifest is null || !manifest.Branding.PrintEnabled)
        {
            return 0;
        }

        // In a Capture event the event's own printing choices and the
        // session's take mode decide what gets printed; Share events follow
        // the printer configs' own switches.
        var isCapture = EffectiveEventType.Of(manifest) is EventType.Capture;
        var choices = isCapture
            ? CaptureChoices(eventId, manifest.Capture, effective)
            : ShareChoices(eventId, effective);
        if (choices is null)
        {
            return 0;
        }
        // Session modes are checked only for Capture events. For Share events sessions stays null,
        // and no per-session filter is applied.
        var sessions = isCapture
            ? new CaptureSessionModes(_uploads, eventId, watchFolder, CaptureTakeMode.Of(manifest.Capture!))
            : null;

        var candidates = new List<(string LocalMediaKey, string ContentType, int Width, int Height, int CopiesPerItem)>();

        if (choices.Files)
        {
            // Print in capture order: the file's last-write time, falling
            // back to the row's CreatedAt when the file can't be read.
            var rows = _uploads.ListUnprintedImagesInWatchFolder(eventId, watchFolder)
                .Where(r => !NewDesign.IsUnder(watchFolder, r.FilePath))
                .Where(r => CaptureAutoPrint.Wants(r.CaptureKind, choices.Originals, choices.Prints, choices.Photos))
                .Where(r => CaptureAutoPrint.KeptAfterSwitchOn(r.CaptureKind, r.CreatedAt, choices.PrintsSince, choices.PhotosSince))
                .Where(r => Accepts(r.ContentType, r.Width, r.Height, choices.AcceptsStandard, choices.AcceptsStrip))
                .Where(r => sessions is null || !sessions.MakesNothingToPrint(r.LocalMediaKey))
                .OrderBy(r => CaptureTimeUtc(r.FilePath) ?? r.CreatedAt.UtcDateTime)
                .ThenBy(r => r.CreatedAt);
            foreach (var row in rows)
            {
                candidates.Add((row.LocalMediaKey, row.ContentType, row.Width, row.Height,
                    CaptureAutoPrint.Copies(row.CaptureKind, choices.Copies)));
            }
        }

        if (choices.Transforms)
        {
            foreach (var v in _variants.ListLatestPerParentUnprintedInWatchFolder(eventId, watchFolder))
            {
                // A parent whose session makes nothing printable gets no
                // transform prints either.
                if (sessions is null || !sessions.ParentMakesNothingToPrint(v.ParentMediaId))
                {
                    // A transform is a single still: always one copy.
                    candidates.Add((v.LocalMediaKey, v.ContentType, v.Width, v.Height, CopiesPerItem: 1));
                }
            }
        }

        // Capture events go through the event's print budget, which applies
        // the event's print limit; Share events queue directly.
        var budget = isCapture ? _budget : null;
        var enqueued = 0;
        var skippedByEventLimit = 0;
        // One timestamp for every row queued by this sweep.
        var queuedAt = _time.GetUtcNow();
        foreach (var (localMediaKey, contentType, width, height, copiesPerItem) in candidates)
        {
            ct.ThrowIfCancellationRequested();
            // Transforms were not filtered by geometry when they were collected, so every
            // candidate is checked here. For files, this repeats the check already done in the
            // query.
            if (!Accepts(contentType, width, height, choices.AcceptsStandard, choices.AcceptsStrip))
            {
                continue;
            }

            var printClass = PrintClassifier.Classify(width, height);
            if (budget is null)
            {
                _printQueue.Enqueue(eventId, localMediaKey, copiesPerItem,
                    PrintClassWire.ToWire(printClass), queuedAt, true);
                enqueued++;
            }
            else
            {
                // Each item goes to the budget on its own, so the event limit is applied one item
                // at a time. Once the limit is reached, later items in this same sweep are refused
                // individually, and each refusal that wrote a skip adds one to the skipped count.
                var write = budget.Queue(eventId,
                    [new PrintQueueRequest(localMediaKey, copiesPerItem,
                        PrintClassWire.ToWire(printClass), 1, true)],
                    true);
                enqueued += write.JobIds.Count;
                if (write.SkipWritten)
                {
                    skippedByEventLimit++;
                }
            }
        }

        if (enqueued > 0)
        {
            // The print worker is woken only when at least one job was actually written.
            _printWaker.Wake();
            _log.LogInformation("AutoPrint: queued {Count} item(s) for {EventId}", enqueued, eventId);
        }

        if (skippedByEventLimit > 0)
        {
            _log.LogInformation(
                "AutoPrint: {Count} file(s) skipped for {EventId}: the event's {Limit} prints are used",
                skippedByEventLimit, eventId, choices.EventLimit);
        }
        return enqueued;
    }

    /// <summary>
    /// The sweep's choices for a Share event: the union of the switches of
    /// every effective printer config that has auto print on, and which
    /// geometries (standard still / strip) those printers accept.
    /// </summary>
    private SweepChoices? ShareChoices(string eventId, IReadOnlyList<PrinterConfig> effective)
    {
        // Printer names are compared ignoring case. Any effective config that shares a name with
        // an auto-print config is brought into scope, even if its own AutoPrint is off.
        var autoPrinters = effective.Where(c => c.AutoPrint)
            .Select(c => c.WindowsPrinterName)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (autoPrinters.Count == 0)
        {
            return null;
        }

        var inScope = effective.Where(c => autoPrinters.Contains(c.WindowsPrinterName)).ToList();
        var originals = inScope.Any(c => c.AutoPrintOriginals);
        var transforms = inScope.Any(c => c.AutoPrintTransforms);
        if (!originals && !transforms)
        {
            _log.LogDebug("AutoPrint: switch on but nothing ticked for {EventId}", eventId);
            return null;
        }

        return new SweepChoices(
            Originals: originals,
            Prints: false,
            Photos: false,
            Transforms: transforms,
            AcceptsStandard: inScope.Any(c => !c.IsStripConfig),
            AcceptsStrip: inScope.Any(c => c.IsStripConfig),
            Copies: 1,
            PrintsSince: null,
            PhotosSince: null,
            EventLimit: null);
    }

    /// <summary>
    /// The sweep's per-kind switches and switch-on thresholds for one Capture
    /// event, or <c>null</c> when nothing can auto-print (the take mode
    /// prints nothing, no applied printing choices, auto print off, or no
    /// kind switched on).
    /// </summary>
    private SweepChoices? CaptureChoices(
        string eventId, SyncCapture? capture, IReadOnlyList<PrinterConfig> effective)
    {
        if (CaptureTakeMode.MakesNothingToPrint(capture))
        {
            return null;
        }

        // No applied choices means nothing to print, never an unfiltered print.
        var applied = _capturePrinting?.GetApplied(eventId);
        var printing = applied?.Choices;
        if (printing is null || !printing.AutoPrint || !(printing.Prints || printing.Photos || printing.AiTransforms))
        {
            return null;
        }

        return new SweepChoices(
            Originals: false,
            Prints: printing.Prints,
            Photos: printing.Photos,
            Transforms: printing.AiTransforms,
            AcceptsStandard: effective.Any(c => !c.IsStripConfig),
            AcceptsStrip: effective.Any(c => c.IsStripConfig),
            Copies: printing.Copies,
            PrintsSince: applied!.PrintsSince,
            PhotosSince: applied.PhotosSince,
            EventLimit: printing.EventLimit);
    }

    private sealed record SweepChoices(
        bool Originals,
        bool Prints,
        bool Photos,
        bool Transforms,
        bool AcceptsStandard,
        bool AcceptsStrip,
        int Copies,
        DateTimeOffset? PrintsSince,
        DateTimeOffset? PhotosSince,
        int? EventLimit)
    {
        /// <summary>
        /// True when any kind of original file is wanted. Transforms are tracked separately.
        /// </summary>
        public bool Files => Originals || Prints || Photos;
    }

    /// <summary>
    /// Memoizing reader over the capture-session mode index for one sweep:
    /// a session whose mode makes nothing printable gets nothing queued.
    /// </summary>
    private sealed class CaptureSessionModes
    {
        private readonly IUploadQueueRepository _uploads;
        private readonly string _eventId;
        private readonly string _watchFolder;
        private readonly string _takeMode;
        /// <summary>
        /// Both maps stay null until the first lookup. They are then filled once and reused for the
        /// rest of this sweep. If a key appears on several rows, the last row read wins.
        /// </summary>
        private Dictionary<string, string>? _byKey;
        private Dictionary<string, string>? _byCloudId;

        public CaptureSessionModes(IUploadQueueRepository uploads, string eventId, string watchFolder, string takeMode)
        {
            _uploads = uploads;
            _eventId = eventId;
            _watchFolder = watchFolder;
            _takeMode = takeMode;
        }

        /// <summary>Looks up an original by its local media key.</summary>
        public bool MakesNothingToPrint(string localMediaKey)
        {
            Read();
            // A key with no session row passes a null mode to SessionMakesNothingToPrint.
            return CaptureTakeMode.SessionMakesNothingToPrint(_byKey!.GetValueOrDefault(localMediaKey), _takeMode);
        }

        /// <summary>A transform's parent, keyed by the parent's cloud media id.</summary>
        public bool ParentMakesNothingToPrint(string? parentMediaId)
        {
            Read();
            return CaptureTakeMode.SessionMakesNothingToPrint(_byCloudId!.GetValueOrDefault(parentMediaId!), _takeMode);
        }

        private void Read()
        {
            if (_byKey is not null)
            {
                return;
            }

            _byKey = new Dictionary<string, string>(StringComparer.Ordinal);
            _byCloudId = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var row in _uploads.ListCaptureSessionModesInWatchFolder(_eventId, _watchFolder))
            {
                _byKey[row.LocalMediaKey] = row.SessionMode;
                if (row.CloudMediaId is { } cloudId)
                {
                    _byCloudId[cloudId] = row.SessionMode;
                }
            }
        }
    }

    /// <summary>
    /// True when the file is a printable still and its geometry (strip or
    /// standard) is accepted by the effective printers.
    /// </summary>
    private static bool Accepts(string contentType, int width, int height, bool acceptsStandard, bool acceptsStrip)
    {
        if (PrintClassifier.IsPrintableStill(contentType))
        {
            // A still counts as a strip only when Classify says so. Every other printable still
            // counts as standard geometry.
            return PrintClassifier.Classify(width, height) == PrintClass.Strip ? acceptsStrip : acceptsStandard;
        }

        return false;
    }

    /// <summary>
    /// The file's last-write time (UTC) for ordering, or null when the file is
    /// gone or can't be read, so the caller falls back to the row's CreatedAt.
    /// </summary>
    private static DateTime? CaptureTimeUtc(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // A file that is missing, or whose path is rejected, gives null. The row's CreatedAt
            // is then used for ordering instead.
            return info.Exists ? info.LastWriteTimeUtc : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }
}
