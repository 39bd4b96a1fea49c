using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net.Http;
using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services.Capture;
using SysaVan.Booth.Services.Storage;
using SysaVan.Booth.Services.Sync;
using SysaVan.Booth.Services.Upload;
using SysaVan.Booth.Services.Variants;
using System.Windows.Threading;

namespace SysaVan.Booth.ViewModels;

public sealed partial class ActiveEventDashboardViewModel : ObservableObject, IDisposable
{
    // Controls the poll timer's lifetime. On start the timer is created if absent and
    // fires at the base cadence; on stop it is suspended (set to infinite). Using a
    // single timer with Change(suspended/running) keeps the tick handler reference stable.
    private void EnsurePollTimer(bool running)
    {
        lock (_lock)
        {
            // After Dispose the timer is gone, and a late start must not bring it back.
            if (_disposed) return;

            if (running)
            {
                // The timer is created once and then only re-armed with Change; a second start
                // reuses it rather than stacking another callback.
                _pollTimer ??= _time.CreateTimer(
                    _ => OnPollTick(), null, PollInterval, PollInterval);
                _pollTimer.Change(PollInterval, PollInterval);
            }
            else if (_pollTimer is not null)
            {
                // Timeout.InfiniteTimeSpan is the canonical pause sentinel.
                _pollTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            }
        }
    }

    /// <summary>Polls the transform queue (and its failure store) for the
    /// active event and projects both into the UI.</summary>
    private void RefreshTransformCounts()
    {
        var activeId = _eventSession.CurrentEventId;
        if (string.IsNullOrEmpty(activeId) || !ShowTransformCounts) return;
        int uploaded, transformed, transforming, failed;
        IReadOnlyList<TransformRow> projected;
        try
        {
            var kindsFilter = _transformingKinds;
            var items = kindsFilter is null
                ? _uploadRepo.ListSucceededImageRows(activeId)
                : _uploadRepo.ListSucceededImageRows(activeId, kindsFilter);
            var sourceIds = new List<string>(items.Count);
            foreach (var s in items) sourceIds.Add(s.CloudMediaId);
            var transformedIds = new HashSet<string>();
            foreach (var x in _variantRepo.ListLatestPerParentByEvent(activeId)) transformedIds.Add(x.ParentMediaId);
            var counts = TransformCountsCalculator.Compute(
                sourceIds, transformedIds, _failureStore.GetFailedSourceIds(activeId));
            uploaded = counts.Uploaded;
            transformed = counts.Transformed;
            transforming = counts.Transforming;
            failed = counts.Failed;
            projected = TransformRowProjector.Project(
                items, transformedIds, _failureStore.GetFailures(activeId),
                _time.GetUtcNow(), 50);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Transform-counts refresh threw for event {EventId}", activeId);
            return;
        }
        // The repositories are read off the UI thread and only the finished values are marshalled
        // over, so bound properties are only set on the dispatcher.
        _uiInvoke(() =>
        {
            // The event may have switched while the refresh ran off the UI thread; counts for the
            // old event are dropped rather than shown under the new one.
            if (!string.Equals(_eventSession.CurrentEventId, activeId, StringComparison.Ordinal)) return;
            UploadedCount = uploaded;
            TransformedCount = transformed;
            TransformingCount = transforming;
            TransformFailedCount = failed;
            // The retry warning is cleared only once nothing has failed; a nonzero count leaves
            // whatever warning is already shown.
            if (failed == 0) TransformRetryWarning = string.Empty;
            ReconcileTransformRows(projected);
        });
    }

    // Identical row sets reconcile IN PLACE: property raises on the existing rows.
    // Only a composition change (an item added, removed or re-ordered, or a row
    // changing between failed and in progress) replaces the collection.
    private void ReconcileTransformRows(IReadOnlyList<TransformRow> projected)
    {
        // Rows are compared by position, so the same items in a different order count as a
        // composition change and rebuild the whole collection.
        var sameSet = projected.Count == TransformRows.Count;
        for (var i = 0; sameSet && i < projected.Count; i++)
            sameSet = string.Equals(
                          projected[i].CloudMediaId,
                          TransformRows[i].CloudMediaId,
                          StringComparison.Ordinal)
                      && projected[i].IsFailed == TransformRows[i].IsFailed;
        if (!sameSet)
        {
            TransformRows.Clear();
            foreach (var row in projected)
                TransformRows.Add(TransformRowViewModel.FromTransformRow(row));
            return;
        }
        // Reaching here means every index matches by CloudMediaId and IsFailed, so updating
        // TransformRows[i] from projected[i] stays aligned.
        for (var i = 0; i < projected.Count; i++)
        {
            if (projected[i].IsFailed)
                // Failed rows refresh their reason, the others their elapsed time.
                TransformRows[i].ReasonDisplay =
                    TransformRowViewModel.HumanizeReason(projected[i].Reason);
            else
                TransformRows[i].ElapsedDisplay =
                    TransformRowViewModel.FormatElapsed(projected[i].Elapsed);
        }
    }

    // "tested just now" / "tested 45s ago" tells an operator whether the
    // headline is a fresh sample or something they should re-run first.
    private static string FormatUploadSpeedSubtext(TimeSpan age)
    {
        if (age < TimeSpan.FromSeconds(30)) return "tested just now";
        // Between 30 and 59 seconds the whole-second part is shown, e.g. 45.8s reads "tested 45s
        // ago".
        if (age < TimeSpan.FromMinutes(1)) return $"tested {age.Seconds}s ago";
        // Minutes are rounded, so 90s reads "tested 2m ago"; the floor of 1 keeps the text from
        // reading "0m".
        var minutes = Math.Max(1, (int)Math.Round(age.TotalMinutes));
        return $"tested {minutes}m ago";
    }

    public void Dispose()
    {
        lock (_lock)
        {
            // Dispose may be called more than once; only the first call tears down.
            if (_disposed) return;
            _disposed = true;
            _pollTimer?.Dispose();
            _pollTimer = null;
        }
        _eventSession.StateChanged -= OnEventSessionStateChanged;
        _queueObserver.Changed -= OnQueueObserverChanged;
        _subscriptionStatus.PropertyChanged -= OnSubscriptionStatusChanged;
        if (_copyStatuses is not null) _copyStatuses.Changed -= OnCopyStatusesChanged;
        FolderCopies?.Dispose();
        if (_eventRefresh is not null)
        {
            _eventRefresh.Applied -= OnEventRefreshApplied;
            _eventRefresh.StatusChanged -= OnEventRefreshStatusChanged;
        }
        if (_waitingAi is not null) _waitingAi.PropertyChanged -= OnWaitingAiChanged;
        if (_stationAddress is not null) _stationAddress.Changed -= OnStationAddressChanged;
        if (_connectivityChangedHandler is not null) _connectivity.Changed -= _connectivityChangedHandler;
        if (_networkProfileChangedHandler is not null) _networkProfile.Changed -= _networkProfileChangedHandler;
        // Cancel can throw if the source was already disposed elsewhere; teardown carries on
        // regardless.
        try { _hydrateCts?.Cancel(); } catch (ObjectDisposedException) { /* best-effort teardown */ }
        _hydrateCts?.Dispose();
        _hydrateCts = null;
    }

    private static Func<Action, Task> BuildDispatcherInvoker(Dispatcher dispatcher) => action =>
    {
        // Already on the dispatcher thread the action runs inline and returns a completed task, so
        // callers see no extra delay or reordering.
        if (dispatcher.CheckAccess()) { action(); return Task.CompletedTask; }
        return dispatcher.InvokeAsync(action).Task;
    };

    public bool IsUploadsTab => QueuesTab == QueuesTab.Uploads;
    public bool IsSharingTab => QueuesTab == QueuesTab.Sharing;
    public bool IsAiTab => QueuesTab == QueuesTab.Ai;

    public bool HasLatestPictures => LatestPictures.Count > 0;

    // Landscape batches of the latest photos take a second row of tiles
    // when two rows fit.
    public void SetLatestTwoRowsFit(bool fits)
    {
        if (fits == _latestTwoRowsFit) return;
        _latestTwoRowsFit = fits;
        ShowLatestPhotos();
    }

    /// <summary>More landscape-oriented than portrait-oriented; a square
    /// half-and-half mix counts as portrait. An empty batch is portrait.</summary>
    internal static bool MostlyLandscape(IReadOnlyCollection<(int W, int H)> sizes) =>
        sizes.Count(s => s.W > s.H && s.H > 0) * 2 > sizes.Count;

    /// <summary>The "Latest prints" heading; "All prints" is the tile directly below it.</summary>
    public string LatestTitle => ShowsLatestPrints ? "Latest prints" : "Latest photos";
    /// <summary>Label of the link that opens all of them.</summary>
    public string AllLatestLabel => ShowsLatestPrints ? "All prints" : "All photos";
    public string LatestEmptyLine =>
        ShowsLatestPrints ? "No prints yet" : "No photos yet";

    public string EventPhotosWord =>
        HasActiveEventSession
            ? EventPhotoCount.ToString("N0", CultureInfo.InvariantCulture)
            : "—";

    public bool IsBigQrOpen => BigQr is not null;
    public bool IsBigQrGallery => BigQr is GuestLink.Gallery;
    public bool IsBigQrStation => BigQr is GuestLink.Station;

    // ---- Activity/queues dialog ------------------------------------------------

    [RelayCommand]
    private void OpenQueues(QueuesTab tab)
    {
        // The AI tab is reachable only while the AI card is on the dashboard.
        QueuesTab = tab == QueuesTab.Ai && !ShowTransformCounts ? QueuesTab.Uploads : tab;
        IsQueuesOpen = true;
    }

    [RelayCommand]
    private void SelectQueuesTab(QueuesTab tab) => QueuesTab = tab;

    [RelayCommand]
    private void CloseQueues() => IsQueuesOpen = false;

    [RelayCommand]
    private void OpenBigQr(GuestLink link)
    {
        // Guests cannot use a gallery address while the live gallery is off.
        if (link == GuestLink.Station
            ? SharingStationUrl.Length > 0
            : GalleryUrl.Length > 0 && LiveGalleryEnabled)
        {
            BigQr = link;
        }
    }

    [RelayCommand]
    private void CloseBigQr() => BigQr = null;

    /// <summary>The latest-uploads video player.</summary>
    public VideoViewerViewModel LatestVideo { get; }

    [RelayCommand]
    private async Task OpenLatestAsync(PrintPictureViewModel? picture)
    {
        // The flag keeps a second click from opening a viewer while the first open is still
        // awaited.
        if (picture is null || !HasActiveEventSession || _openingLatest) return;

        // A video has no photos viewer to land on — play it in the in-app
        // player from its source file.
        if (picture.ShowsPlayMark)
        {
            var videoEventId = _eventSession.CurrentEventId;
            // Without an active event no source is resolved and the player is handed null.
            var source = videoEventId is null
                ? null
                : _sources?.ResolveSourcePath(
                    videoEventId, _eventSession.CurrentWatchFolder, picture.LocalMediaKey);
            LatestVideo.Open(picture, source);
            return;
        }

        _openingLatest = true;
        // Without the print card the viewer is view-only.
        PrintPhotos.ViewOnly = !ShowPrintCard;
        var opened = false;
        try
        {
            opened = await PrintPhotos.OpenViewerOnAsync(
                picture.LocalMediaKey,
                ShowsLatestPrints ? PhotosFilter.Prints : PhotosFilter.All)
                .ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Dashboard: opening the viewer on {Key} threw", picture.LocalMediaKey);
        }
        finally
        {
            // Cleared in finally so a failed open does not block later clicks.
            _openingLatest = false;
        }

        // If the viewer could not land on that picture, or threw, the full list opens instead.
        if (!opened) OpenAllLatest();
    }

    [RelayCommand]
    private void OpenAllLatest()
    {
        if (ShowsLatestPrints)
        {
            PrintPhotos.ShowOnLoad(PhotosFilter.Prints);
            OpenPrinting(PrintingTab.Photos);
        }
        else
        {
            OpenPhotos();
        }
    }

    private void OnEventPageInputChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(ShowsCameraSettings):
            case nameof(ShowPrintCard):
                RefreshCardKinds();
                break;
            case nameof(HasActiveEventSession):
                RefreshCardKinds();
                OnPropertyChanged(nameof(EventPhotosWord));
                RefreshTiles();
                break;
            case nameof(ShowTransformCounts):
                // Hiding the AI card while its tab is selected would leave the dialog on a tab
                // that cannot be reached, so it falls back to Uploads.
                if (!ShowTransformCounts && QueuesTab == QueuesTab.Ai)
                    QueuesTab = QueuesTab.Uploads;
                break;
            case nameof(IsTestingConnection):
            case nameof(UploadQueueDepth):
            case nameof(ShareFailedCount):
            case nameof(TransformedCount):
            case nameof(UploadsDoneCount):
            case nameof(FailedCount):
            case nameof(ShareQueueDepth):
            case nameof(ShareSentCount):
            case nameof(TransformingCount):
            case nameof(TransformFailedCount):
            case nameof(ConnectionTestStatus):
            case nameof(UploadSpeedMbpsDisplay):
            case nameof(UploadSpeedSubtext):
            case nameof(LastConnectionTestFailed):
            case nameof(QueuesTab):
                RefreshTiles();
                break;
        }
    }

    /// <summary>Which card the dashboard shows, and whether the latest tile
    /// lists prints or photos.</summary>
    private void RefreshCardKinds()
    {
        // With no event running, the booth card stays up only when the stopped event was a capture
        // one.
        ShowsBoothCard = ShowsCameraSettings || (!HasActiveEventSession && _stoppedWasCapture);

        var showsPrints = ShowsCameraSettings && ShowPrintCard;
        // Nothing is cleared unless the tile actually switches between prints and photos.
        if (showsPrints == ShowsLatestPrints) return;
        ShowsLatestPrints = showsPrints;
        // Two different collections behind one tile — dump both so the next
        // refresh fills the right one instead of dressing prints as photos.
        LatestPictures.Clear();
        // Clearing the signature forces the next ShowPictures call to repopulate even if the keys
        // match the old set.
        _latestSignature = null;
        _latestPhotoCandidates = [];
        _latestPhotosLandscape = false;
        LatestColumns = 4;
        LatestRows = 1;
        _latestPhotosTick = 0;
    }

    private void RefreshTiles()
    {
        if (!HasActiveEventSession)
        {
            UploadsTile = QueueTileState.Stopped;
            SharingTile = QueueTileState.Stopped;
            AiTile = QueueTileState.Stopped;
            QueuesFooter = string.Empty;
            return;
        }

        var speedLine = QueueTileState.SpeedLine(
            IsTestingConnection, LastConnectionTestFailed,
            ConnectionTestStatus, UploadSpeedMbpsDisplay, UploadSpeedSubtext);
        UploadsTile = QueueTileState.Uploads(
            UploadQueueDepth, FailedCount, _anyUploadRowUploading, speedLine);
        SharingTile = QueueTileState.Sharing(
            ShareQueueDepth, ShareFailedCount, _anyShareRowSending, ShareSentCount);
        AiTile = QueueTileState.Ai(TransformingCount, TransformFailedCount, TransformedCount);

        QueuesFooter = QueuesTab switch
        {
            QueuesTab.Uploads => $"{UploadsDoneCount.ToString("N0", CultureInfo.InvariantCulture)} uploaded · {speedLine}",
            QueuesTab.Sharing => $"{ShareSentCount.ToString("N0", CultureInfo.InvariantCulture)} sent",
            _ => string.Empty,
        };
    }

    private List<PrintPictureViewModel> BuildLatestPrints(
        string eventId, string? folder,
        IReadOnlyList<PrintQueueRow> active, IReadOnlyList<PrintQueueRow> recent)
    {
        // Active and recent lists can hold the same picture; after ordering newest first,
        // DistinctBy keeps only the newest row per key, and LatestCount caps the tile.
        return active.Concat(recent)
            .Where(r => !_hiddenJobs.Contains(r.Id))
            .OrderByDescending(r => r.UpdatedAt)
            .ThenByDescending(r => r.Id)
            .DistinctBy(r => RowKey(r), StringComparer.Ordinal)
            .Take(LatestCount)
            .Select(r => PictureOf(eventId, folder, r))
            .ToList();
    }

    /// <summary>The print card's "Up next" tile — nothing else. A tile that also
    /// listed photos that never queue would say one thing and mean another.</summary>
    private List<PrintPictureViewModel> BuildUpNext(
        string eventId, string? folder, IReadOnlyList<PrintQueueRow> active)
    {
        // Queued jobs, and printing jobs that carry no printer config.
        return active
            .Where(r => r.Status == PrintQueueStatus.Queued
                        || (r.Status == PrintQueueStatus.Printing && !r.PrinterConfigId.HasValue))
            .Take(UpNextCount)
            .Select(r => PictureOf(eventId, folder, r))
            .ToList();
    }

    private PrintPictureViewModel PictureOf(string eventId, string? folder, PrintQueueRow row) =>
        new(row.LocalMediaKey,
            folder is null ? null : _latestThumbnails.TryGet(eventId, folder, row.LocalMediaKey),
            ResolvePrintJobFileName(eventId, row),
            PictureMotion.Still,
            null);

    private static void ShowPictures(
        ObservableCollection<PrintPictureViewModel> row,
        IReadOnlyList<PrintPictureViewModel> pictures, ref string signature)
    {
        // Tiles say "still loading" per picture (Picture is null) — not per batch,
        // which left a finished picture sitting in a box reading "Loading…".
        var next = string.Join(
            '|', pictures.Select(p => p.Picture is null ? p.LocalMediaKey + "?" : p.LocalMediaKey));
        // An unchanged signature leaves the collection alone, so the tiles do not flicker on every
        // poll.
        if (string.Equals(next, signature, StringComparison.Ordinal)) return;

        signature = next;
        row.Clear();
        foreach (var picture in pictures) row.Add(picture);
    }

    private void RefreshLatestPhotos()
    {
        var activeId = _eventSession.CurrentEventId;
        var folder = _eventSession.CurrentWatchFolder;
        if (string.IsNullOrEmpty(activeId) || folder is null || ShowsLatestPrints) return;

        // Only every third tick reads the six newest rows and the count; the
        // others just refresh the "last one" line.
        if (_latestPhotosTick++ % LatestPhotosEveryTicks != 0)
        {
            _uiInvoke(ShowLastPhotoLine);
            return;
        }

        var newest = _uploadRepo.ListByEventPagedScopedToWatchFolder(activeId, folder, 0, LatestPhotosRead)
            .Take(LatestPhotosRead)
            .ToList();
        // With the booth card showing, the count is not queried and stays at zero.
        var count = ShowsBoothCard ? 0 : _uploadRepo.CountByEventScopedToWatchFolder(activeId, folder);
        var pictures = newest
            .Select(r => new PrintPictureViewModel(
                r.LocalMediaKey,
                _latestThumbnails.TryGet(activeId, folder, r.LocalMediaKey),
                Path.GetFileName(r.FilePath),
                Motion: PrintPictureViewModel.MotionOf(r.ContentType),
                TakenAt: r.CreatedAt))
            .ToList();

        // The orientation is judged over all six newest rows, even when fewer tiles are shown.
        var landscape = MostlyLandscape([.. newest.Select(r => (r.Width, r.Height))]);
        DateTimeOffset? newestAt = newest.Count > 0 ? newest.Max(r => r.CreatedAt) : null;

        _uiInvoke(() =>
        {
            // Dropped if the event changed or the tile switched to prints while the rows were
            // read.
            if (!string.Equals(_eventSession.CurrentEventId, activeId, StringComparison.Ordinal)
                || ShowsLatestPrints)
                return;

            _latestPhotoCandidates = pictures;
            _latestPhotosLandscape = landscape;
            ShowLatestPhotos();
            EventPhotoCount = count;
            _newestPhotoAt = newestAt;
            ShowLastPhotoLine();
        });
    }

    // The grid shape follows the batch's orientation: landscape batches get
    // three columns (two rows when they fit), portrait ones a single row of four.
    private void ShowLatestPhotos()
    {
        if (ShowsLatestPrints) return;

        // Landscape takes 3×1 or 3×2 tiles, portrait 4×1, so at most six pictures are shown,
        // matching the six rows read.
        var (columns, rows) = _latestPhotosLandscape
            ? (3, _latestTwoRowsFit ? 2 : 1)
            : (4, 1);
        LatestColumns = columns;
        LatestRows = rows;
        ShowPictures(
            LatestPictures,
            [.. _latestPhotoCandidates.Take(columns * rows)],
            ref _latestSignature);
    }

    private void ShowLastPhotoLine() =>
        LastPhotoLine = HasActiveEventSession
            ? LastPhotoLineAt(_newestPhotoAt, _time.GetUtcNow())
            : string.Empty;

    internal static string LastPhotoLineAt(DateTimeOffset? newest, DateTimeOffset now)
    {
        // A null timestamp means no photo was found for the event.
        if (newest is not { } at) return "No photos yet";

        var age = now - at;
        // Under a minute reads "just now"; after that whole minutes are truncated, e.g. 59m59s
        // reads "59 min ago", and from an hour on, whole hours.
        if (age < TimeSpan.FromMinutes(1)) return "Last one just now";
        return age < TimeSpan.FromHours(1)
            ? string.Create(CultureInfo.InvariantCulture, $"Last one {(int)age.TotalMinutes} min ago")
            : string.Create(CultureInfo.InvariantCulture, $"Last one {(int)age.TotalHours} h ago");
    }

    private void ResetEventPage()
    {
        ResetSpeedTest();
        // Closing the player first keeps a video from the previous event playing over the new one.
        LatestVideo.CloseCommand.Execute(null);
        IsQueuesOpen = false;
        QueuesTab = QueuesTab.Uploads;
        BigQr = null;
        // Per-event tallies.
        ShareSentCount = 0;
        UploadsDoneCount = 0;
        _anyShareRowSending = false;
        LatestPictures.Clear();
        PrintUpNext.Clear();
        _latestSignature = null;
        _upNextSignature = null;
        _latestPhotoCandidates = [];
        _latestPhotosLandscape = false;
        LatestColumns = 4;
        LatestRows = 1;
        // Thumbnails are cached per event and folder; clearing them drops the last event's images.
        _latestThumbnails.Clear();
        EventPhotoCount = 0;
        _newestPhotoAt = null;
        LastPhotoLine = string.Empty;
        // With the counter at zero, the next photos refresh does a full read at once.
        _latestPhotosTick = 0;
    }

    // ---- Event printing (the dashboard's embedded 🖨️ Printing card) ------------

    /// <summary>The event printing panel: pickers, job queue and the auto print
    /// settings.</summary>
    public EventAutoPrintCardViewModel EventPrinting { get; }

    public bool IsPhotosTab => PrintingTab == PrintingTab.Photos;
    public bool IsQueueTab => PrintingTab == PrintingTab.Queue;
    public bool IsSettingsTab => PrintingTab == PrintingTab.Settings;

    [RelayCommand]
    private void OpenPrinting(PrintingTab? tab)
    {
        // Opening printing always returns to the full window even if the photos-only view was last
        // shown.
        IsPhotosOnly = false;
        PrintPhotos.ViewOnly = false;
        IsPrintingOpen = true;
        EventPrinting.RefreshAsync();
        SelectPrintingTab(tab ?? PrintingTab.Photos);
    }

    public bool IsSpeedTestOpen => SpeedTestWindow != SpeedTestWindow.Closed;

    public string PrintingWindowTitle => IsPhotosOnly ? "Photos" : "Printing";

    /// <summary>The 🖨️ button with the print card off: the same Printing window,
    /// reduced to the station's photos.</summary>
    [RelayCommand]
    private void OpenPhotos()
    {
        // A station that also prints keeps the full window — its pickers are
        // part of it — even when the click came from the photos tile.
        if (ShowPrintCard)
        {
            OpenPrinting(PrintingTab.Photos);
            return;
        }
        IsPhotosOnly = true;
        PrintPhotos.ViewOnly = true;
        IsPrintingOpen = true;
        SelectPrintingTab(PrintingTab.Photos);
    }

    [RelayCommand]
    private void SelectPrintingTab(PrintingTab tab)
    {
        PrintingTab = tab;
        if (tab == PrintingTab.Photos)
        {
            // The photos pane is opened only when closed, so reselecting the tab keeps its state.
            if (!PrintPhotos.IsOpen) PrintPhotos.OpenCommand.Execute(null);
            return;
        }
        // Any other tab closes the photos pane.
        PrintPhotos.CloseCommand.Execute(null);
        // The queue defaults to the first printer when none is picked.
        if (tab == PrintingTab.Queue
            && !IsWaitingPaneSelected
            && SelectedPrinterRow is null)
        {
            // The first printer is picked only when the waiting pane is not selected and no
            // printer is chosen; an empty list leaves it null.
            SelectedPrinterRow = PrintPrinterRows.FirstOrDefault();
        }
        else if (tab == PrintingTab.Settings)
        {
            // Refresh so the settings show the printer's current state.
            EventPrinting.RefreshAsync();
        }
    }

    [RelayCommand]
    private void ClosePrinting()
    {
        IsPrintingOpen = false;
        PrintPhotos.CloseCommand.Execute(null);
    }

    [RelayCommand]
    private void OpenPrintersAndPaper()
    {
        // The printing window is closed before the auto-print change starts.
        ClosePrinting();
        ChangeAutoPrintCommand.Execute(null);
    }
}
