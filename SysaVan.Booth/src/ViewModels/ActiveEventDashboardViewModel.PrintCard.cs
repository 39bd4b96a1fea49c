using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq.Expressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services;
using SysaVan.Booth.Services.Capture;
using SysaVan.Booth.Services.Capture.AiPrint;
using SysaVan.Booth.Services.Capture.NewDesigns;
using SysaVan.Booth.Services.Print;
using SysaVan.Booth.Services.Storage;
using SysaVan.Booth.Services.Sync;

namespace SysaVan.Booth.ViewModels;

public sealed partial class ActiveEventDashboardViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Recomputes the print surfaces - count card, waiting pane, and per-printer panes - from one
    /// queue read. Every property write is dispatched onto the UI thread. Per-printer detail rows
    /// are bounded (see <see cref="RecentPrintHistoryLimit"/>).
    /// </summary>
    private void RefreshPrintCard()
    {
        var activeId = _eventSession.CurrentEventId;
        if (string.IsNullOrEmpty(activeId) || !ShowPrintCard)
        {
            return;
        }

        var queued = _printQueue.CountActive(activeId);
        var failed = _printQueue.CountRetryableFailed(activeId);
        var active = _printQueue.ListActive(activeId);
        var recent = _printQueue.ListRecentDoneOrFailed(activeId, RecentPrintHistoryLimit);
        // The effective run: the event's selected printer configs over the live enabled pool.
        var effective = PrintRunSelection.EffectiveConfigs(_eventSession.CurrentPrintConfigIds, _printerConfigs.ListEnabled());
        // Auto-print line from this event's manifest; empty until the manifest has loaded.
        var manifest = _printingManifest;
        var applied = manifest is not null ? _capturePrinting?.GetApplied(activeId) : null;
        var choices = applied?.Choices;
        var autoPrintLine = manifest is not null && _capturePrinting is not null
            ? CaptureEventPrintingLine.Of(manifest, choices)
            : string.Empty;
        // The event's standing: counted copies against the event limit, plus limit skips.
        var standing = manifest is not null
            ? new EventPrintStanding(_printQueue.SumCountedCopies(activeId), choices?.EventLimit,
                _printQueue.CountLimitSkips(activeId))
            : null;
        // Without a loaded manifest there is no event standing, so the card falls back to copies
        // done since local midnight.
        var countLine = standing is not null
            ? CaptureEventPrintCount.Printed(standing)
            : CaptureEventPrintCount.PrintedToday(_printQueue.CountDoneCopiesSince(activeId, LocalMidnight()));
        var limitLine = standing is not null
            ? CaptureEventPrintCount.LimitLine(standing, autoPrintLine is not ("Auto print off" or "Nothing to print"))
            : string.Empty;

        var projections = BuildPrinterProjections(activeId, effective, active, recent, out var waitingJobs, out var waitingCount);
        // The watch folder for the thumbnail reads below, read on this thread.
        var watchFolder = _eventSession.CurrentWatchFolder;
        var latest = ShowsLatestPrints ? BuildLatestPrints(activeId, watchFolder, active, recent) : null;
        var upNext = BuildUpNext(activeId, watchFolder, active);

        // Live printer state: one spooler probe per projected printer, on every fifth refresh.
        Dictionary<string, SpoolerQueueSnapshot?>? snapshotByPrinter = null;
        // The counter advances on every call that gets past the guard, so ticks 0, 5, 10... probe
        // the spooler; between probes snapshotByPrinter stays null and rows keep their last
        // offline state and reason.
        if (_printPollTick++ % 5 == 0)
        {
            snapshotByPrinter = projections.ToDictionary(
                p => p.WindowsPrinterName,
                p => _spooler.TryGetQueueSnapshot(p.WindowsPrinterName),
                StringComparer.OrdinalIgnoreCase);
        }

        _uiInvoke.Invoke(() =>
        {
            // The event may have changed while the queue was read off the UI thread; values
            // computed for a stale event are dropped rather than written over the new event's
            // card.
            if (!string.Equals(_eventSession.CurrentEventId, activeId, StringComparison.Ordinal))
            {
                return;
            }

            PrintQueuedCount = queued;
            PrintFailedCount = failed;
            PrintCountLine = countLine;
            AutoPrintLine = autoPrintLine;
            PrintLimitLine = limitLine;

            // Every printer a fresh spool snapshot has detected this event joins the seen set, which
            // persists across refreshes.
            if (snapshotByPrinter is not null)
            {
                foreach (var (name, snapshot) in snapshotByPrinter)
                {
                    if (snapshot is not null && snapshot.State != PrinterReachability.NotDetected)
                    {
                        _printersSeenThisEvent.Add(name);
                    }
                }
            }

            var visible = VisiblePrinters(projections, _printersSeenThisEvent);

            // Incremental sync onto the bound rows: removed printers go first (back to front so
            // indices hold), then each target position gets its row inserted or moved into place,
            // so existing cards are not recreated. Row identity is the printer name.
            for (var i = PrintPrinterRows.Count - 1; i >= 0; i--)
            {
                // Rows are matched by printer name without regard to case, so a config whose name
                // differs only in case keeps the same card instead of being removed and re-added.
                if (!visible.Any(p => SamePrinter(p.WindowsPrinterName, PrintPrinterRows[i].WindowsPrinterName)))
                {
                    PrintPrinterRows.RemoveAt(i);
                }
            }

            // After removals every remaining row is visible, so each pass either inserts at target
            // or moves an existing row down to it; positions before target are already final,
            // which keeps the scan correct.
            for (var target = 0; target < visible.Count; target++)
            {
                var at = -1;
                for (var scan = 0; scan < PrintPrinterRows.Count; scan++)
                {
                    if (SamePrinter(PrintPrinterRows[scan].WindowsPrinterName, visible[target].WindowsPrinterName))
                    {
                        at = scan;
                        break;
                    }
                }

                if (at < 0)
                {
                    PrintPrinterRows.Insert(target, new PrintPrinterRowViewModel(visible[target].WindowsPrinterName));
                }
                else if (at != target)
                {
                    PrintPrinterRows.Move(at, target);
                }
            }

            foreach (var p in visible)
            {
                // First cannot fail here: the loops above guarantee exactly one row per visible
                // printer.
                var row = PrintPrinterRows.First(r => SamePrinter(r.WindowsPrinterName, p.WindowsPrinterName));
                row.Name = p.WindowsPrinterName;
                row.DetailLine = p.SizesLine;
                row.NowPrinting = p.NowPrinting;
                row.Picture = p.NowPrintingPicture;
                // A spooler snapshot taken this refresh decides the offline state and reason.
                if (snapshotByPrinter is not null && snapshotByPrinter.TryGetValue(p.WindowsPrinterName, out var spoolerSnapshot))
                {
                    // A null snapshot means the probe returned nothing and counts as offline; any
                    // state other than Ready, including NeedsAttention, is offline too.
                    row.IsOffline = spoolerSnapshot is null || spoolerSnapshot.State != PrinterReachability.Ready;
                    // The reason is shown only while the printer needs attention.
                    row.AttentionReason = spoolerSnapshot is { State: PrinterReachability.NeedsAttention } ? spoolerSnapshot.Reason : null;
                }

                // Job rows are rebuilt on every refresh rather than diffed; only the printer cards
                // keep their identity.
                row.Jobs.Clear();
                foreach (var job in p.Jobs)
                {
                    row.Jobs.Add(job);
                }
            }

            HasPrinterRows = PrintPrinterRows.Count > 0;
            PrintOfflineCount = PrintPrinterRows.Count(r => r.IsOffline);
            // Example: 3 queued with one printer gives "3 queued · <count line> · 1 printer"; any
            // other count takes the plural "printers".
            PrintCardFooter = $"{queued} queued · {countLine} · {PrintPrinterRows.Count} printer{(PrintPrinterRows.Count == 1 ? string.Empty : "s")}";

            PrintWaitingCount = waitingCount;

            PrintWaitingJobs.Clear();
            foreach (var job in waitingJobs)
            {
                PrintWaitingJobs.Add(job);
            }

            ShowPictures(PrintUpNext, upNext, ref _upNextSignature);
            // ShowsLatestPrints is checked again on the UI thread because it can change between
            // building the thumbnails and this dispatch.
            if (latest is not null && ShowsLatestPrints)
            {
                ShowPictures(LatestPictures, latest, ref _latestSignature);
            }

            // No printer detected: the pane disappears and the waiting jobs take the right column.
            if (!HasPrinterRows)
            {
                IsWaitingPaneSelected = false;
                SelectedPrinterRow = null;
            }
            else if (!IsWaitingPaneSelected)
            {
                // A selection that was removed by the sync above falls back to the first card, so
                // the right column never points at a vanished row.
                if (SelectedPrinterRow is null || !PrintPrinterRows.Contains(SelectedPrinterRow))
                {
                    SelectedPrinterRow = PrintPrinterRows.FirstOrDefault();
                }
            }
        });
    }

    /// <summary>
    /// Projects the event queue into one entry per Windows printer of the effective run (its
    /// current printing row and its recent done/failed rows) and the whole-event waiting list
    /// (queued rows, unstamped printing rows, and unstamped recent rows).
    /// <paramref name="waitingCount"/> is the not-yet-started count.
    /// </summary>
    private List<PrinterProjection> BuildPrinterProjections(
        string eventId,
        IReadOnlyList<PrinterConfig> effective,
        IReadOnlyList<PrintQueueRow> active,
        IReadOnlyList<PrintQueueRow> recent,
        out List<PrintJobRowViewModel> waitingJobs,
        out int waitingCount)
    {
        // Several pool rows can name the same Windows printer; group case-insensitively, pool
        // order, so a printer shares one card.
        var groups = effective
            .GroupBy(c => c.WindowsPrinterName, StringComparer.OrdinalIgnoreCase)
            .Select(g => (name: g.Key, configs: (IReadOnlyList<PrinterConfig>)g.ToList()))
            .ToList();

        // id -> config, shared by every row built below.
        var configById = effective.ToDictionary(c => c.Id);

        // A Printing row with no printer stamp has not been claimed by a printer yet, so it waits
        // with the queued rows and counts toward waitingCount.
        var waiting = active
            .Where(r => r.Status == PrintQueueStatus.Queued
                        || (r.Status == PrintQueueStatus.Printing && r.PrinterConfigId is null))
            .ToList();
        waitingCount = waiting.Count;
        waitingJobs = new List<PrintJobRowViewModel>(waiting.Count + 8);
        waitingJobs.AddRange(waiting.Select(r => BuildJobRow(eventId, r, configById)));
        // Recent done/failed rows without a stamp belong to no printer card, so they are appended
        // after the waiting rows; they are not part of waitingCount.
        waitingJobs.AddRange(recent.Where(r => r.PrinterConfigId is null).Select(r => BuildJobRow(eventId, r, configById)));

        var projections = new List<PrinterProjection>(groups.Count);
        // The folder the now-printing thumbnail is read from.
        var watchFolder = _eventSession.CurrentWatchFolder;
        foreach (var group in groups)
        {
            var configs = group.configs;
            var configIds = new HashSet<long>(configs.Select(c => c.Id));

            // Only the first Printing row stamped to any config of this printer is shown as now
            // printing; further ones are not shown on the card.
            var now = active.FirstOrDefault(r =>
                r.Status == PrintQueueStatus.Printing && r.PrinterConfigId is { } id && configIds.Contains(id));
            var jobs = recent
                .Where(r => r.PrinterConfigId is { } id && configIds.Contains(id))
                .Select(r => BuildJobRow(eventId, r, configById))
                .ToList();

            projections.Add(new PrinterProjection(group.name, configs, BuildSizesLine(configs), now is null ? null : BuildJobRow(eventId, now, configById), jobs,
                now is null || watchFolder is null ? null : _latestThumbnails.TryGet(eventId, watchFolder, now.LocalMediaKey)));
        }

        return projections;
    }

    /// <summary>
    /// Case-insensitive Windows printer name match. Match-only - display names keep their case.
    /// </summary>
    private static bool SamePrinter(string? a, string? b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Queue row -> display row: copies, paper size, enqueue time as a compact local clock time
    /// ('3:42 PM'), status label, phase flags, and the Print again affordance for Done rows
    /// outside the print-again feedback window.
    /// </summary>
    private PrintJobRowViewModel BuildJobRow(string eventId, PrintQueueRow row, IReadOnlyDictionary<long, PrinterConfig> configById)
    {
        // The tuple order is (label, queued, printing, done, failed); exactly one flag is true for
        // every status.
        var (statusLabel, isQueued, isPrinting, isDone, isFailed) = row.Status switch
        {
            PrintQueueStatus.Printing when row.PrinterConfigId is not null => ("Printing", false, true, false, false),
            PrintQueueStatus.Done => ("Done", false, false, true, false),
            PrintQueueStatus.Failed => ("Failed", false, false, false, true),
            // Printing with no stamp, like every other state, shows as Queued.
            _ => ("Queued", true, false, false, false),
        };

        var createdLocal = TimeZoneInfo.ConvertTime(row.CreatedAt, _time.LocalTimeZone);
        // A row pressed within PrintAgainFeedback shows as printed and hides its Print again
        // button until the window passes.
        var printed = _printAgainPressedAt.TryGetValue(row.Id, out var pressedAt) &&
                      _time.GetUtcNow() - pressedAt < PrintAgainFeedback;
        var fileName = ResolvePrintJobFileName(eventId, row);
        return new PrintJobRowViewModel(
            row.Id,
            fileName,
            $"{row.Copies}×",
            BuildSizeLabel(row, configById),
            createdLocal.ToString("h:mm tt", CultureInfo.InvariantCulture),
            statusLabel,
            isQueued,
            isPrinting,
            isDone,
            isFailed,
            _printThumbnails.TryGet(eventId, _eventSession.CurrentWatchFolder, row.LocalMediaKey),
            isDone && !printed,
            printed);
    }

    /// <summary>
    /// The display file name of a queue row, cached by row id: "AI print" for an AI print key,
    /// the design's file for a design key, the upload's file name, else the variant's file name,
    /// else the media key itself.
    /// </summary>
    private string ResolvePrintJobFileName(string eventId, PrintQueueRow row)
    {
        // The cache is keyed by row id only; a name resolved once stays for the row's lifetime,
        // even if an upload or variant appears later.
        if (_printJobNameCache.TryGetValue(row.Id, out var cached))
        {
            return cached;
        }

        string name;
        if (CaptureAiPrint.IsKey(row.LocalMediaKey))
        {
            name = "AI print";
        }
        else if (NewDesign.FileOf(row.LocalMediaKey) is { } designFile)
        {
            name = designFile;
        }
        else
        {
            var upload = _uploadRepo.TryGetByEventAndKey(eventId, row.LocalMediaKey);
            name = upload is not null
                ? Path.GetFileName(upload.FilePath)
                : _variantRepo.TryGetByKey(eventId, row.LocalMediaKey)?.FileName ?? row.LocalMediaKey;
        }

        _printJobNameCache[row.Id] = name;
        return name;
    }

    /// <summary>
    /// '4×6 photos' for each photo paper size, plus '2×6 strips' while a strip printer is in the
    /// set.
    /// </summary>
    internal static string BuildSizesLine(IReadOnlyList<PrinterConfig> configs)
    {
        // Paper sizes are de-duplicated without regard to case, and 'x' becomes '×': "4x6" and
        // "4X6" both give one "4×6 photos" only if their text differs just by case.
        var photoSizes = configs.Where(c => !c.IsStripConfig).Select(c => c.PaperSize)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(p => p.Replace('x', '×') + " photos")
            .ToList();
        // Photo sizes lead, then the strip row.
        if (configs.Any(c => c.IsStripConfig))
        {
            photoSizes.Add("2×6 strips");
        }

        return string.Join(" · ", photoSizes);
    }

    /// <summary>
    /// The queue row's size label: from the stamped printer when it is in the set, otherwise from
    /// the row's requested class ('2×6 strips' for strips, 'photo' for anything else).
    /// </summary>
    internal static string BuildSizeLabel(PrintQueueRow row, IReadOnlyDictionary<long, PrinterConfig> configById)
    {
        if (row.PrinterConfigId is { } id && configById.TryGetValue(id, out var config))
        {
            // A strip config always reads '2×6 strips' whatever its PaperSize says.
            return config.IsStripConfig ? "2×6 strips" : config.PaperSize.Replace('x', '×') + " photos";
        }

        // The comparison is ordinal and case-sensitive: only the exact string "strip" selects the
        // strip label.
        return string.Equals(row.RequestedClass, "strip", StringComparison.Ordinal)
            ? "2×6 strips"
            : "photo";
    }

    private DateTimeOffset LocalMidnight()
    {
        var local = TimeZoneInfo.ConvertTime(_time.GetUtcNow(), _time.LocalTimeZone);
        // Keeps the local offset of the current moment; on a day when the offset changes, this
        // midnight carries the later offset.
        return new DateTimeOffset(local.Date, local.Offset);
    }

    private bool CanRetryFailedPrints() => HasPrintFailures;

    /// <summary>
    /// Re-arms every Failed row for this event (back to Queued, error and claim cleared).
    /// Explicit operator action from the dashboard pane - never automatic.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRetryFailedPrints))]
    private void RetryFailedPrints()
    {
        var eventId = _eventSession.CurrentEventId;
        if (string.IsNullOrEmpty(eventId))
        {
            return;
        }

        try
        {
            var rearmed = _printQueue.RearmAllFailed(eventId, _time.GetUtcNow());
            // The worker is woken even when zero rows were re-armed; the refresh below runs
            // whether or not the re-arm threw.
            _printWaker.Wake();
            _log.LogInformation("Dashboard: re-armed {Count} failed print rows for {EventId}", rearmed, eventId);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Dashboard: RetryFailedPrints threw for {EventId}", eventId);
        }

        RefreshPrintCard();
    }

    /// <summary>
    /// Re-prints one completed row of this event as a single copy. The stamped printer's kind
    /// (strip or standard) wins over the row's requested class, and a selected printer of that
    /// kind must exist. A same-id request inside <see cref="PrintAgainFeedback"/> is ignored.
    /// </summary>
    [RelayCommand]
    private void PrintAgain(long rowId)
    {
        var eventId = _eventSession.CurrentEventId;
        if (string.IsNullOrEmpty(eventId))
        {
            return;
        }

        var now = _time.GetUtcNow();
        // Guards against double presses: the same row reprinted within the feedback window is
        // ignored before any queue read.
        if (_printAgainPressedAt.TryGetValue(rowId, out var pressedAt) && now - pressedAt < PrintAgainFeedback)
        {
            return;
        }

        try
        {
            var row = _printQueue.GetById(rowId);
            if (row is null || row.Status != PrintQueueStatus.Done || !string.Equals(row.EventId, eventId, StringComparison.Ordinal))
            {
                return; // row no longer reprintable (requeued, removed, or from another event)
            }

            // The stamped printer's kind wins; without one the row's requested class stands.
            var jobType = row.RequestedClass;
            if (row.PrinterConfigId is { } stamped)
            {
                // ListAll is searched, not just enabled configs, so a stamp to a since-disabled
                // printer still decides the kind.
                var config = _printerConfigs.ListAll().FirstOrDefault(c => c.Id == stamped);
                if (config is not null)
                {
                    jobType = config.IsStripConfig ? "strip" : "standard";
                }
            }

            var isStrip = string.Equals(jobType, "strip", StringComparison.Ordinal);
            // The reprint needs a selected, enabled printer of the same kind; otherwise it is
            // skipped with a warning and no feedback time is recorded.
            if (!PrintRunSelection.EffectiveConfigs(_eventSession.CurrentPrintConfigIds, _printerConfigs.ListEnabled()).Any(c => c.IsStripConfig == isStrip))
            {
                _log.LogWarning("Dashboard: print again of row {RowId} skipped, no selected printer takes {Class}",
                    rowId, jobType);
                return;
            }

            var newRowId = _printQueue.Enqueue(
                eventId,
                row.LocalMediaKey,
                copies: 1,
                jobType,
                now);
            // The press time is recorded only after a successful enqueue, so a failed or skipped
            // attempt can be retried at once.
            _printAgainPressedAt[rowId] = now;
            _printWaker.Wake();

            _log.LogInformation("Dashboard: print again of row {RowId} queued as {NewId} for {EventId}", rowId, newRowId, eventId);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Dashboard: PrintAgain threw for row {RowId} in {EventId}", rowId, eventId);
        }

        RefreshPrintCard();
    }

    private bool CanCancelQueuedPrints() => PrintQueuedCount > 0;

    /// <summary>
    /// Cancels every cancellable print row of this event after the operator confirms; anything
    /// already in the printer finishes.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCancelQueuedPrints))]
    private void CancelQueuedPrints()
    {
        var eventId = _eventSession.CurrentEventId;
        if (string.IsNullOrEmpty(eventId))
        {
            return;
        }

        // The count is read fresh rather than trusting PrintQueuedCount, which may be a refresh
        // behind.
        var count = _printQueue.CountCancellable(eventId);
        if (count == 0)
        {
            // Everything left is already carried by the printer - nothing to cancel. A row can
            // turn uncancellable between the last refresh and the press; say so rather than
            // confirm a cancel that will change nothing.
            _confirm.Inform("Nothing to cancel", "The prints left are already in the printer and will finish.");
            RefreshPrintCard();
            return;
        }

        if (!_confirm.Confirm(
                title: "Cancel all queued prints?",
                message: $"{count} queued print(s) will be cancelled. Anything already printing finishes its sheet.",
                confirmLabel: "Cancel prints",
                destructive: true))
        {
            // Declining the confirmation leaves the queue and the card untouched, with no refresh.
            return;
        }

        try
        {
            // Rows can change between the count shown and this call, so the logged number may
            // differ from the confirmed one.
            var cancelled = _printQueue.CancelQueued(eventId, _time.GetUtcNow());
            _log.LogInformation("Dashboard: cancelled {Count} queued print rows for {EventId}", cancelled, eventId);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Dashboard: CancelQueuedPrints threw for {EventId}", eventId);
        }

        RefreshPrintCard();
    }

    /// <summary>
    /// Reads the event's persisted manifest, cancelling any earlier read still in flight, and
    /// hands it to the UI thread.
    /// </summary>
    private async Task HydrateManifestAsync(string eventId)
    {
        var cts = new CancellationTokenSource();
        CancellationTokenSource? previous;
        lock (_lock)
        {
            // The swap happens under the lock so two overlapping hydrations each cancel exactly
            // the one before them.
            previous = _hydrateCts;
            _hydrateCts = cts;
        }

        try
        {
            // The previous source may already be disposed elsewhere; that case is swallowed since
            // the read it guarded is finished.
            previous?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        try
        {
            var manifest = await _manifestStore.ReadAsync(eventId, cts.Token).ConfigureAwait(false);
            await _uiInvoke.Invoke(() =>
            {
                // The manifest is dropped if the event changed during the read, so a slow read
                // never lands on another event.
                if (!string.Equals(_eventSession.CurrentEventId, eventId, StringComparison.Ordinal))
                {
                    return;
                }

                _printingManifest = manifest;
                ApplyManifest(manifest);
            }).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Manifest hydration threw for {EventId}", eventId);
        }
    }
}
