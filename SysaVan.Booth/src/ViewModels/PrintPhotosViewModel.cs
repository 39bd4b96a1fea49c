using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Services;
using SysaVan.Booth.Services.Capture.NewDesigns;
using SysaVan.Booth.Services.Carryover;
using SysaVan.Booth.Services.EventSession;
using SysaVan.Booth.Services.Imaging;
using SysaVan.Booth.Services.LocalServer;
using SysaVan.Booth.Services.Print;
using SysaVan.Booth.Services.Storage;
using SysaVan.Booth.Services.Variants;

namespace SysaVan.Booth.ViewModels;

/// <summary>The Photos surface for the current event or one that ended. It picks from the same recent local media Transforms and Downloaded use.</summary>
public sealed partial class PrintPhotosViewModel : ObservableObject, IPhotoViewerHost
{
    /// <summary>Copies are capped so a fat-finger doesn't print thousands in a burst.</summary>
    public const int MaxCopies = 50;

    /// <summary>Printing more than ten sheets asks first, so a slip doesn't print the whole room.</summary>
    public const int ConfirmAboveSheets = 10;

    private const int ThumbnailDecodeWidth = 240;

    private readonly IEventSessionService _session;
    private readonly IUploadQueueRepository _uploads;
    private readonly IVariantMediaRepository _variants;
    private readonly IPrintQueueRepository _printQueue;
    private readonly IPrinterConfigRepository _printerConfigs;
    private readonly IPrintRequestEnqueuer _enqueuer;
    private readonly ISettingsStore _settings;
    private readonly IConfirmationDialogService _confirm;
    private readonly ILogger<PrintPhotosViewModel> _log;
    private readonly TimeProvider _time;
    private readonly Func<Action, Task> _uiInvoke;
    private readonly ThumbnailImageCache _thumbnailImages;
    private readonly IEventSessionRepository? _sessionRepo;
    private readonly ICarryoverCoordinator? _carryover;
    private readonly IMediaSourceResolver? _sources;
    private readonly Dictionary<string, PrintPhotoTileViewModel> _tilesByKey = new(StringComparer.Ordinal);
    private PastEventPhotos? _past;
    private System.Threading.ITimer? _timer;
    private int _refreshing;
    private bool _bulkSelecting;
    private int _generation;
    private bool _loadedForViewer;
    private Task? _viewerLoad;
    private PhotosFilter? _filterOnLoad;

    /// <summary>How often the open window rereads outcomes. Two seconds, so a card flips to "Printed" soon after the worker marks it.</summary>
    public static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(2);

    public PrintPhotosViewModel(
        IEventSessionService session, IUploadQueueRepository uploads, IVariantMediaRepository variants,
        IPrintQueueRepository printQueue, IPrinterConfigRepository printerConfigs, IPrintRequestEnqueuer enqueuer,
        ISettingsStore settings, IThumbnailCache thumbnails, IConfirmationDialogService confirm,
        ILogger<PrintPhotosViewModel> log, TimeProvider time,
        IEventSessionRepository? sessionRepo = null, ICarryoverCoordinator? carryover = null,
        NewDesignViewModel? newDesign = null, IMediaSourceResolver? sources = null,
        IPhotoImageLoader? photoLoader = null)
        : this(session, uploads, variants, printQueue, printerConfigs, enqueuer, settings, thumbnails, confirm, log,
            time, BuildDispatcherInvoker(), sessionRepo, carryover, newDesign, sources, photoLoader)
    {
    }

    internal PrintPhotosViewModel(
        IEventSessionService session, IUploadQueueRepository uploads, IVariantMediaRepository variants,
        IPrintQueueRepository printQueue, IPrinterConfigRepository printerConfigs, IPrintRequestEnqueuer enqueuer,
        ISettingsStore settings, IThumbnailCache thumbnails, IConfirmationDialogService confirm,
        ILogger<PrintPhotosViewModel> log, TimeProvider time, Func<Action, Task> uiInvoke,
        IEventSessionRepository? sessionRepo = null, ICarryoverCoordinator? carryover = null,
        NewDesignViewModel? newDesign = null, IMediaSourceResolver? sources = null,
        IPhotoImageLoader? photoLoader = null)
    {
        _sessionRepo = sessionRepo;
        _carryover = carryover;
        _sources = sources;
        NewDesignWindow = newDesign;
        Viewer = new PhotoViewerViewModel(this, photoLoader ?? new PhotoImageLoader(), log, uiInvoke);
        _session = session;
        _uploads = uploads;
        _variants = variants;
        _printQueue = printQueue;
        _printerConfigs = printerConfigs;
        _enqueuer = enqueuer;
        _settings = settings;
        _confirm = confirm;
        _log = log;
        _time = time;
        _uiInvoke = uiInvoke;
        _thumbnailImages = new ThumbnailImageCache(thumbnails, time, log, ThumbnailDecodeWidth, 400);
        Viewer.PropertyChanged += OnViewerChanged;
    }

    /// <summary>Every tile the current folder and event have, picked or not, kept off-grid so switching to Photos shows it at once.</summary>
    private List<PrintPhotoTileViewModel> _allTiles = [];
    /// <summary>The tiles the filter leaves in the grid, in order.</summary>
    private List<PrintPhotoTileViewModel> _tiles = [];

    /// <summary>How many tiles each grid row holds.</summary>
    private int _columns = 6;

    /// <summary>The tiles laid out in columns, the grid's scrolling rows.</summary>
    public ObservableCollection<PrintPhotoRowViewModel> Rows { get; } = [];

    /// <summary>How many copies of each picked photo print.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SummaryLine))]
    public partial int Copies { get; set; } = 1;

    /// <summary>The New Design window the surface opens on picked photos, or null where it isn't offered.</summary>
    public NewDesignViewModel? NewDesignWindow { get; }

    /// <summary>The full-screen picture the gallery opens a tile in. One per surface, reused.</summary>
    public PhotoViewerViewModel Viewer { get; }

    /// <summary>True when the surface only shows photos, without checkboxes or a print button.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsPicking))]
    [NotifyPropertyChangedFor(nameof(ShowsNoPrintersLine))]
    public partial bool ViewOnly { get; set; }

    public bool ShowsPicking => !ViewOnly;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsNoPrintersLine))]
    public partial bool HasNoPrinters { get; set; }

    /// <summary>Whether any tile could go to New Design.</summary>
    [ObservableProperty]
    public partial bool ShowsNewDesign { get; set; }

    public bool ShowsNoPrintersLine => HasNoPrinters && !ViewOnly;

    /// <summary>Whether the window is open.</summary>
    [ObservableProperty]
    public partial bool IsOpen { get; set; }

    /// <summary>How many photos the grid shows.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    [NotifyPropertyChangedFor(nameof(SummaryLine))]
    public partial int PhotoCount { get; set; }

    /// <summary>How many are picked.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PrintLabel))]
    [NotifyPropertyChangedFor(nameof(SummaryLine))]
    [NotifyCanExecuteChangedFor(nameof(PrintCommand))]
    [NotifyCanExecuteChangedFor(nameof(ClearSelectionCommand))]
    public partial int SelectedCount { get; set; }

    /// <summary>A new pick clears the last print's status line.</summary>
    partial void OnSelectedCountChanged(int value)
    {
        if (value > 0)
        {
            StatusMessage = null;
        }
    }

    /// <summary>True when the grid has nothing to show at all, so the surface writes a sentence instead of an empty grid.</summary>
    public bool IsEmpty => PhotoCount == 0;

    [ObservableProperty]
    public partial string? StatusMessage { get; set; }

    /// <summary>True when the surface looks at an event that ended · which names the photos rather than saying "this event".</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NoPrintersLine))]
    public partial bool IsPastEvent { get; set; }

    /// <summary>The past event's name, for the empty sentence.</summary>
    [ObservableProperty]
    public partial string PastEventName { get; set; } = string.Empty;

    /// <summary>The sentence shown when there's no printer to print to, naming the one thing wrong.</summary>
    public string NoPrintersLine => IsPastEvent
        ? "None of the printers in Prints to take these photos."
        : "No printers are selected for this event. Stop the event and run the wizard again to pick printers.";

    /// <summary>The event history's Photos row names the printer Home printed through. The surface starts on it, so the row and the header agree without a pick.</summary>
    [ObservableProperty]
    public partial PhotosPrinterChoice? SelectedPrinter { get; set; }

    /// <summary>Another printer rereads which photos can print.</summary>
    partial void OnSelectedPrinterChanged(PhotosPrinterChoice? value)
    {
        if (IsOpen)
        {
            Refresh();
        }
    }

    public ObservableCollection<PhotosPrinterChoice> PrinterChoices { get; } = [];

    /// <summary>Whether the filter chips ride the summary line · on when there are two kinds to tell apart, off when every tile is the same kind and the chips would pick nothing.</summary>
    [ObservableProperty]
    public partial bool ShowsFilters { get; set; }

    /// <summary>The chips the filter row shows, built from the items this read picked.</summary>
    public ObservableCollection<PhotosFilterChip> Filters { get; } = [];

    /// <summary>The kind the grid shows · reset to All each time the surface is emptied.</summary>
    [ObservableProperty]
    public partial PhotosFilter Filter { get; set; }

    partial void OnFilterChanged(PhotosFilter value) => ApplyFilter(rechunkAlways: true);

    /// <summary>Opens the full-screen viewer on one photo, reading the folder first when the window isn't open. The photo is looked for under the filter asked for, then under All.</summary>
    public async Task<bool> OpenViewerOnAsync(string localMediaKey, PhotosFilter filter)
    {
        ArgumentException.ThrowIfNullOrEmpty(localMediaKey);
        // The viewer can be asked for a photo while the window is closed. The folder is read once
        // for it, and it is unloaded again when the viewer closes, unless the window has opened
        // since.
        if (!IsOpen && !_loadedForViewer)
        {
            _loadedForViewer = true;
            // This runs off the UI thread. Apply still lands through the UI invoker, so awaiting
            // it leaves _tiles filled by the time it returns.
            _viewerLoad = Task.Run(RefreshAsync);
        }
        var load = _viewerLoad;
        if (load is { IsCompleted: false })
        {
            // ConfigureAwait(true) keeps the rest on the UI thread. Filter and _tiles are UI-owned
            // state.
            await load.ConfigureAwait(true);
        }

        if (Filter != filter)
        {
            Filter = filter;
        }
        var tile = _tiles.FirstOrDefault(t => string.Equals(t.LocalMediaKey, localMediaKey, StringComparison.Ordinal));
        // If the photo is hidden by the asked-for filter, this tries All before giving up. A key
        // missing from both unloads the viewer-only read.
        if (tile is null && Filter != PhotosFilter.All)
        {
            Filter = PhotosFilter.All;
            tile = _tiles.FirstOrDefault(t => string.Equals(t.LocalMediaKey, localMediaKey, StringComparison.Ordinal));
        }

        if (tile is null)
        {
            UnloadForViewer();
            return false;
        }

        Viewer.Open(tile);
        return true;
    }

    /// <summary>The filter the next read puts the grid on.</summary>
    public void ShowOnLoad(PhotosFilter filter) => _filterOnLoad = filter;

    private void OnViewerChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a close counts. Opening or paging the viewer leaves the viewer-only read in place.
        if (e.PropertyName == nameof(PhotoViewerViewModel.IsOpen) && !Viewer.IsOpen)
        {
            UnloadForViewer();
        }
    }

    private void UnloadForViewer()
    {
        if (!_loadedForViewer)
        {
            return;
        }

        _loadedForViewer = false;
        // If the window opened while the viewer was up, it keeps the tiles. Only a surface loaded
        // just for the viewer is emptied.
        if (!IsOpen)
        {
            Clear();
        }
    }

    // -------------------------------------------------------------------------
    // IPhotoViewerHost
    // -------------------------------------------------------------------------

    bool IPhotoViewerHost.ViewOnly => ViewOnly;

    IReadOnlyList<PrintPhotoTileViewModel> IPhotoViewerHost.VisibleTiles => _tiles;

    string? IPhotoViewerHost.SourcePathFor(PrintPhotoTileViewModel tile)
    {
        var (eventId, folder, _) = EventNow();
        if (string.IsNullOrEmpty(eventId) || _sources is null)
        {
            return null;
        }

        try
        {
            return _sources.ResolveSourcePath(eventId, folder, tile.LocalMediaKey);
        }
        catch (Exception e)
        {
            _log.LogWarning(e, "Photos: couldn't find {File}'s file", tile.FileName);
            return null;
        }
    }

    Task<string?> IPhotoViewerHost.PrintOneAsync(PrintPhotoTileViewModel tile)
        => PrintTilesAsync([tile], unpickAfter: false);

    [RelayCommand]
    private void OpenViewer(PrintPhotoTileViewModel? tile)
    {
        if (tile is not null)
        {
            Viewer.Open(tile);
        }
    }

    /// <summary>Shows one kind in the grid.</summary>
    [RelayCommand]
    private void SelectFilter(PhotosFilter filter) => Filter = filter;

    /// <summary>What the Print button says.</summary>
    public string PrintLabel => SelectedCount == 0 ? "Print" : $"Print {SelectedCount}";

    /// <summary>"4 selected · 8 sheets" while picking, otherwise "4 photos". The footer's left line.</summary>
    public string SummaryLine => SelectedCount == 0
        ? $"{PhotoCount} photo{(PhotoCount == 1 ? string.Empty : "s")}"
        : $"{SelectedCount} selected · {Sheets(SelectedCount * Copies)}";

    /// <summary>Regroups the tiles into rows of this many. The surface reports its width as it changes.</summary>
    public void SetColumns(int columns)
    {
        columns = Math.Max(1, columns);
        if (columns == _columns)
        {
            return;
        }

        _columns = columns;
        Rechunk();
    }

    /// <summary>Reads the folder and shows the window. Stays until closed; the host flips visibility when this flips.</summary>
    [RelayCommand]
    private void Open()
    {
        StatusMessage = null;
        _loadedForViewer = false;
        IsOpen = true;
        Refresh();
        _timer?.Dispose();
        // The old timer is disposed first, so opening twice never leaves two timers refreshing.
        // This happens every RefreshInterval (2 s) after the first interval.
        _timer = _time.CreateTimer(_ => Refresh(), null, RefreshInterval, RefreshInterval);
        // Tiles kept from an earlier open get their thumbnail re-requested, since the cache may
        // have been cleared while closed.
        foreach (var tile in _tiles)
        {
            tile.NotifyThumbnailLoaded();
        }
    }

    [RelayCommand]
    private void Close()
    {
        NewDesignWindow?.Dismiss();
        Viewer.CloseCommand.Execute(null);
        IsOpen = false;
        _timer?.Dispose();
        _timer = null;

        // A past event's photos are another event's folder; the next open should be the current event.
        if (_past is not null)
        {
            Clear();
        }
    }

    /// <summary>Opens the surface on a past event's photos, started on the printer Home printed with. No new session starts.</summary>
    public void OpenPast(PastEventPhotos past)
    {
        ArgumentNullException.ThrowIfNull(past);

        // A panel that stayed open from the current event shows that event's folder, printer and all.
        Clear();

        // The event list's snapshot shows printers until an Update saves, so the row can be one behind what last printed through.
        try
        {
            // A null from a missing repository or an unknown event keeps the printers the snapshot
            // listed.
            var printConfigIds = _sessionRepo?.GetPrintConfigIds(past.EventId);
            if (printConfigIds is not null)
            {
                // The record is copied with the fresh ids, and the caller's instance is left
                // unchanged.
                past = past with { PrintConfigIds = printConfigIds };
            }
        }
        catch (Exception e)
        {
            _log.LogWarning(e, "Photos: couldn't read event {EventId}'s printers; it starts on the ones Home listed", past.EventId);
        }

        _past = past;
        PastEventName = past.Name;
        IsPastEvent = true;
        BuildPrinterChoices(past.PrintConfigIds);
        Open();
    }

    /// <summary>Closes and empties the surface, so the next open is the current event.</summary>
    internal void Reset()
    {
        Close();
        Clear();
    }

    /// <summary>Empties the tiles and the past-event pin.</summary>
    private void Clear()
    {
        // The counter is bumped first, so any refresh already in flight sees a new generation and
        // throws its result away.
        Interlocked.Increment(ref _generation);
        _thumbnailImages.Clear();
        _tilesByKey.Clear();
        _allTiles = [];
        _tiles = [];
        Rows.Clear();

        Filters.Clear();
        ShowsFilters = false;
        Filter = PhotosFilter.All;
        _filterOnLoad = null;
        _loadedForViewer = false;

        PhotoCount = 0;
        SelectedCount = 0;
        StatusMessage = null;
        _past = null;
        IsPastEvent = false;
        PastEventName = string.Empty;
        PrinterChoices.Clear();
        SelectedPrinter = null;
    }

    /// <summary>Which event, which folder and which printers the surface is on right now, so they're read in one go.</summary>
    private (string EventId, string Folder, string PrintConfigIds) EventNow()
    {
        // _past is read once, so all three values come from the same event even if another thread
        // swaps it.
        var past = _past;
        return past is null
            ? (_session.CurrentEventId, _session.CurrentWatchFolder, _session.CurrentPrintConfigIds)
            : (past.EventId, past.WatchFolder, SelectedPrinter?.ConfigIds ?? past.PrintConfigIds);
    }

    /// <summary>One row per printer, plus "All set-up printers" when there are two to choose between, picking the printer the photos last went through.</summary>
    private void BuildPrinterChoices(string eventSelection)
    {
        PrinterChoices.Clear();
        var enabled = _printerConfigs.ListEnabled();
        // Configs sharing a Windows printer name, matched without regard to case, become one
        // choice covering all their ids.
        foreach (var group in enabled.GroupBy(c => c.WindowsPrinterName, StringComparer.OrdinalIgnoreCase))
        {
            PrinterChoices.Add(new PhotosPrinterChoice(group.Key, PrintRunSelection.Join(group.Select(c => c.Id).ToList())));
        }

        // The all-printers row is only added when there are two or more printer names. With one,
        // it would be the same as that row.
        if (PrinterChoices.Count >= 2)
        {
            PrinterChoices.Add(new PhotosPrinterChoice("All set-up printers", PrintRunSelection.Join(enabled.Select(c => c.Id).ToList())));
        }

        // The choice that prints through exactly the event's printers, else one that
        // covers them, else the last one.
        var ran = PrintRunSelection.EffectiveConfigs(eventSelection, enabled).Select(c => c.Id).ToHashSet();
        // Both sides go through EffectiveConfigs, so ids of disabled or missing configs don't stop
        // a match.
        bool Same(PhotosPrinterChoice choice) => PrintRunSelection.EffectiveConfigs(choice.ConfigIds, enabled).Select(c => c.Id).ToHashSet().SetEquals(ran);
        // An empty event set covers nothing. Without the count check, every choice would cover it
        // and the first would win instead of the last.
        bool Covers(PhotosPrinterChoice choice) => ran.Count > 0 && ran.IsSubsetOf(PrintRunSelection.EffectiveConfigs(choice.ConfigIds, enabled).Select(c => c.Id).ToHashSet());
        // If nothing matches or covers, the last choice is used, which is "All set-up printers"
        // when there are two or more names. With no enabled printers, this is null.
        SelectedPrinter = PrinterChoices.FirstOrDefault(Same) ?? PrinterChoices.FirstOrDefault(Covers) ?? PrinterChoices.LastOrDefault();
    }

    // -------------------------------------------------------------------------
    // Selection
    // -------------------------------------------------------------------------

    /// <summary>Picks every tile that can print. The footer swaps to Clear and Print.</summary>
    [RelayCommand]
    private void SelectAll() => SetSelection(_tiles.Where(t => t.CanPrint), selected: true);

    private bool HasSelection() => SelectedCount > 0;

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void ClearSelection() => SetSelection(_allTiles, selected: false);

    private void SetSelection(IEnumerable<PrintPhotoTileViewModel> tiles, bool selected)
    {
        // The flag stops each tile's change from recounting. The count is taken once at the end.
        _bulkSelecting = true;
        try
        {
            foreach (var tile in tiles)
            {
                tile.IsSelected = selected;
            }
        }
        finally
        {
            _bulkSelecting = false;
        }

        OnTileSelectionChanged();
    }

    /// <summary>Sends the picked photos to the configured printers, the strips to the printers that take strips.</summary>
    [RelayCommand(CanExecute = nameof(HasSelection))]
    private async Task PrintAsync()
    {
        // This reads all tiles, not just visible ones. ApplyFilter unpicks hidden tiles, so in
        // practice these are the visible picks.
        var chosen = _allTiles.Where(t => t.IsSelected && t.CanPrint).ToList();
        var outcome = await PrintTilesAsync(chosen, unpickAfter: true);
        if (outcome is not null)
        {
            StatusMessage = outcome;
        }
    }

    /// <summary>Sends tiles to the printers, confirming past ten sheets and reporting what happened.</summary>
    private async Task<string?> PrintTilesAsync(IReadOnlyList<PrintPhotoTileViewModel> chosen, bool unpickAfter)
    {
        // The event, folder and printers are captured before the confirm dialog, so a refresh or
        // printer switch while it is up doesn't change where the run goes.
        var (eventId, _, printConfigIds) = EventNow();
        var past = _past;
        // This filters again because the viewer's single-print path passes a tile without this
        // check.
        chosen = chosen.Where(t => t.CanPrint).ToList();
        if (string.IsNullOrEmpty(eventId) || chosen.Count == 0)
        {
            return null;
        }

        // This is clamped again because Copies is bound to the UI and can hold any int. For
        // example, 8 photos × 2 copies is 16 sheets, which is above 10 and asks first.
        var copies = Math.Clamp(Copies, 1, MaxCopies);
        var sheets = chosen.Count * copies;
        if (sheets > ConfirmAboveSheets)
        {
            var ok = _confirm.Confirm(
                "Print " + Sheets(sheets) + "?",
                $"{chosen.Count} photo{(chosen.Count == 1 ? string.Empty : "s")} × {copies} cop{(copies == 1 ? "y" : "ies")}. Cancel all queued on the print queue stops them.",
                "Print");
            if (!ok)
            {
                return null;
            }
        }

        try
        {
            var result = await EnqueueAsync(eventId, printConfigIds, past, chosen.Select(t => t.LocalMediaKey).ToList(), copies).ConfigureAwait(true);
            if (result.Queued)
            {
                if (unpickAfter)
                {
                    // Only the tiles that were sent are unpicked. A pick made while the enqueue
                    // awaited stays.
                    SetSelection(chosen, selected: false);
                }

                var outcome = "Sent " + Sheets(sheets) + " to print.";
                _log.LogInformation("Photos: queued {Count} photo(s) × {Copies} for {EventId}", chosen.Count, copies, eventId);
                return outcome;
            }

            // Nothing went — say what the first refusal was, since the whole call is one.
            var name = chosen.FirstOrDefault(t => t.LocalMediaKey == result.RejectedKey)?.FileName ?? "A photo";
            return result.Reason.GetValueOrDefault() == PrintRejectReason.NoPrinterForSize
                ? "Nothing printed: no printer takes the size of " + name + "."
                : "Nothing printed: " + name + " can't be printed.";
        }
        catch (Exception e)
        {
            _log.LogError(e, "Photos: print threw for {EventId}", eventId);
            return "Nothing printed: something went wrong. Try again.";
        }

        finally
        {
            // This refreshes on every path, including cancel-free failures, so printed counts and
            // CanPrint catch up at once instead of waiting for the timer.
            Refresh();
        }
    }

    /// <summary>Queues picked photos to the selected printers, and on a past event writes the printer shown back so the event lists it and the next open starts on it.</summary>
    private async Task<PrintEnqueueResult> EnqueueAsync(string eventId, string printConfigIds, PastEventPhotos? past, IReadOnlyList<string> keys, int copies)
    {
        // The settings load stays on the UI thread. Only the repository writes and the enqueue go
        // to the pool.
        var settings = await _settings.LoadAsync().ConfigureAwait(true);
        var effective = PrintRunSelection.EffectiveConfigs(printConfigIds, _printerConfigs.ListEnabled());
        var spread = settings.Print.SpreadCopiesAcrossPrinters;
        var result = await Task.Run(() =>
        {
            if (past is not null)
            {
                // On a past event, the printer set is stored before enqueueing, so the event lists
                // where these prints went even if the enqueue refuses.
                _sessionRepo?.SetPrintConfigIds(past.EventId, printConfigIds ?? string.Empty);
            }

            return _enqueuer.Enqueue(eventId, effective, keys, copies, spread);
        }).ConfigureAwait(true);
        // The pin is only updated if the surface still shows the same past event. A Clear or
        // another OpenPast during the await wins.
        if (past is not null && ReferenceEquals(_past, past))
        {
            _past = past with { PrintConfigIds = printConfigIds };
        }

        // Prints queued for a past event are handed to the carryover to resume.
        if (result.Queued && past is not null)
        {
            _carryover?.ResumePrints(past.EventId);
        }

        return result;
    }

    private bool CanOpenNewDesign() =>
        NewDesignWindow is not null && _allTiles.Any(t => t.IsSelected && MayRemake(t));

    /// <summary>Opens the gallery's real New Design window on the selected photos.</summary>
    [RelayCommand(CanExecute = nameof(CanOpenNewDesign))]
    private async Task OpenNewDesignAsync()
    {
        var (eventId, folder, printConfigIds) = EventNow();
        if (NewDesignWindow is null || string.IsNullOrEmpty(eventId) || folder is null)
        {
            return;
        }

        var past = _past;
        var copies = Math.Clamp(Copies, 1, MaxCopies);
        var picks = _allTiles.Where(t => t.IsSelected && MayRemake(t))
            .Select(t => new NewDesignPick(t.LocalMediaKey, t.FilePath))
            .ToList();
        string? line;
        try
        {
            // A failure reading printers only drops the line. The window still opens.
            line = PrintLineNow(printConfigIds, copies);
        }
        catch (Exception e)
        {
            _log.LogWarning(e, "Photos: couldn't read the printers for New design on {EventId}", eventId);
            line = null;
        }

        await NewDesignWindow.OpenAsync(new NewDesignRequest(eventId, folder, past?.Name, past is not null, picks, line,
            async keys =>
            {
                try
                {
                    // past, printConfigIds and copies are captured when the window opens. Prints
                    // from it go to that event and printer set even after the surface moves on.
                    var result = await EnqueueAsync(eventId, printConfigIds, past, keys, copies).ConfigureAwait(true);
                    _log.LogInformation("Photos: queued {Count} new design(s) × {Copies} for {EventId}: {Queued}",
                        keys.Count, copies, eventId, result.Queued);
                    return result.Queued ? "Sent " + Sheets(keys.Count * copies) + " to print."
                        : result.Reason.GetValueOrDefault() == PrintRejectReason.NoPrinterForSize
                            ? "Nothing printed: no printer takes the size of " + (NewDesign.FileOf(result.RejectedKey) ?? "a new design") + "."
                            : "Nothing printed: a new design can't be printed.";
                }
                catch (Exception e)
                {
                    _log.LogError(e, "Photos: printing new designs threw for {EventId}", eventId);
                    return "Nothing printed: something went wrong.";
                }
            })).ConfigureAwait(true);
    }

    /// <summary>What printing is set to right now, or null with no printer.</summary>
    private string? PrintLineNow(string printConfigIds, int copies)
    {
        var effective = PrintRunSelection.EffectiveConfigs(printConfigIds, _printerConfigs.ListEnabled());
        if (effective.Count == 0)
        {
            return null;
        }

        // The header label is only used on a past event. The current event names its printers by
        // joining their distinct Windows names, such as "A + B".
        var choice = _past is null ? null : SelectedPrinter;
        var printer = choice?.Label
                      ?? string.Join(" + ", effective.Select(c => c.WindowsPrinterName).Distinct(StringComparer.OrdinalIgnoreCase));
        return $"{printer} · {copies} cop{(copies == 1 ? "y" : "ies")} each";
    }

    // -------------------------------------------------------------------------
    // Reading the folder
    // -------------------------------------------------------------------------

    /// <summary>Reads the folder again and updates the grid and the boxes, without closing the window.</summary>
    internal void Refresh() => _ = RefreshAsync();

    private Task RefreshAsync()
    {
        // Only one read runs at a time. A call that lands while another is reading returns at once
        // and leaves the grid to the next tick or call.
        if (Interlocked.Exchange(ref _refreshing, 1) == 1)
        {
            return Task.CompletedTask;
        }

        try
        {
            // The generation is taken before the read. If Clear runs in the meantime, the stale
            // read is dropped on the UI thread instead of refilling an emptied or switched
            // surface.
            var generation = Volatile.Read(ref _generation);
            var (eventId, folder, printConfigIds) = EventNow();
            List<PhotoItem> items;
            bool hasNoPrinters;
            if (string.IsNullOrEmpty(eventId) || folder is null)
            {
                items = [];
                hasNoPrinters = false;
            }
            else
            {
                var effective = PrintRunSelection.EffectiveConfigs(printConfigIds, _printerConfigs.ListEnabled());
                hasNoPrinters = effective.Count == 0;
                items = ReadItems(eventId, folder, effective);
            }

            return _uiInvoke(() =>
            {
                // This compares against the generation read before the folder read. A Clear bumps
                // it, so items read for the old event or folder never reach the grid.
                if (generation == Volatile.Read(ref _generation))
                {
                    Apply(items, hasNoPrinters);
                }
            });
        }
        catch (Exception e)
        {
            _log.LogWarning(e, "Photos: refresh threw");
            return Task.CompletedTask;
        }
        finally
        {
            // This is released in finally, so a throw during the read still lets the next refresh
            // run. The UI apply may still be queued when the flag drops.
            Volatile.Write(ref _refreshing, 0);
        }
    }

    internal ImageSource? ThumbnailFor(PrintPhotoTileViewModel tile)
    {
        var (eventId, folder, _) = EventNow();
        if (string.IsNullOrEmpty(eventId))
        {
            return null;
        }

        var load = _thumbnailImages.GetAsync(eventId, folder, tile.LocalMediaKey);
        // A finished thumbnail is returned at once. Otherwise the tile shows nothing and is told
        // to repaint later.
        if (load.IsCompletedSuccessfully && load.Result is { } ready)
        {
            return ready;
        }

        _ = NotifyWhenLoadedAsync(tile, load);
        return null;
    }

    /// <summary>Repaints the tile when its thumbnail reaches memory, or after the cache's retry window when it failed.</summary>
    private async Task NotifyWhenLoadedAsync(PrintPhotoTileViewModel tile, Task<ImageSource?> load)
    {
        if (await load.ConfigureAwait(false) is null)
        {
            // On failure, this waits for the cache's retry window and then repaints so the binding
            // asks again. It skips that once the window has closed.
            await Task.Delay(ThumbnailImageCache.RetryAfter, _time).ConfigureAwait(false);
            if (!IsOpen)
            {
                return;
            }
        }

        _ = _uiInvoke(tile.NotifyThumbnailLoaded);
    }

    /// <summary>A tile's checkbox changed. The count and the buttons follow it.</summary>
    internal void OnTileSelectionChanged()
    {
        if (_bulkSelecting)
        {
            return;
        }

        // Only visible tiles are counted. Hidden ones were already unpicked by ApplyFilter.
        SelectedCount = _tiles.Count(t => t.IsSelected);
        OpenNewDesignCommand.NotifyCanExecuteChanged();
    }

    private List<PhotoItem> ReadItems(string eventId, string folder, IReadOnlyList<PrinterConfig> effective)
    {
        var takesStrips = effective.Any(c => c.IsStripConfig);
        var takesPhotos = effective.Any(c => !c.IsStripConfig);
        // Each photo's size picks strip or photo printers. It can print only if the effective set
        // has that kind.
        bool CanPrint(int width, int height) => PrintClassifier.Classify(width, height) == PrintClass.Strip ? takesStrips : takesPhotos;

        // The count is read first so the page asks for every row the folder has.
        var total = _uploads.CountByEventScopedToWatchFolder(eventId, folder);
        var uploads = total == 0
            ? Array.Empty<UploadQueueRow>()
            : _uploads.ListByEventPagedScopedToWatchFolder(eventId, folder, 0, total);
        var variantByParent = new Dictionary<string, VariantMediaRow>(StringComparer.Ordinal);
        foreach (var row in _variants.ListLatestPerParentByEventScopedToWatchFolder(eventId, folder))
        {
            // TryAdd keeps the first row per parent, so a duplicate parent id never throws.
            variantByParent.TryAdd(row.ParentMediaId, row);
        }

        // This counts done copies per key across the whole event, not just this folder.
        var printedByKey = _printQueue.CountDoneCopiesByKey(eventId);
        var items = new List<PhotoItem>(uploads.Count + variantByParent.Count);
        foreach (var row in uploads)
        {
            // Only printable stills become cards.
            if (PrintClassifier.IsPrintableStill(row.ContentType))
            {
                items.Add(new PhotoItem(row.LocalMediaKey, Path.GetFileName(row.FilePath), IsTransform: false, row.CreatedAt,
                    CanPrint(row.Width, row.Height), printedByKey.GetValueOrDefault(row.LocalMediaKey),
                    row.CaptureKind == "print" ? PhotosFilter.Prints : PhotosFilter.Photos,
                    row.FilePath));
            }

            // A makeover rendered from the photo, as a card of its own.
            if (row.CloudMediaId is { } cloud && variantByParent.TryGetValue(cloud, out var variant)
                && PrintClassifier.IsPrintableStill(variant.ContentType))
            {
                items.Add(new PhotoItem(variant.LocalMediaKey, variant.FileName, IsTransform: true, variant.CreatedAt,
                    CanPrint(variant.Width, variant.Height), printedByKey.GetValueOrDefault(variant.LocalMediaKey),
                    PhotosFilter.Ai));
            }
        }

        return items;
    }

    /// <summary>Diffs the read into the shared tiles, so a tile that survives keeps its object and its in-flight thumbnail.</summary>
    private void Apply(IReadOnlyList<PhotoItem> items, bool hasNoPrinters)
    {
        var fresh = new List<PrintPhotoTileViewModel>(items.Count);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        _bulkSelecting = true;
        try
        {
            foreach (var item in items)
            {
                // A key that appears twice in one read makes one tile. The later duplicate is
                // skipped.
                if (!seen.Add(item.Key))
                {
                    continue;
                }

                if (!_tilesByKey.TryGetValue(item.Key, out var tile))
                {
                    // The time is fixed when the tile is made. A surviving tile keeps its first
                    // label even if the time zone changes.
                    var captured = TimeZoneInfo.ConvertTime(item.CreatedAt, _time.LocalTimeZone);
                    tile = new PrintPhotoTileViewModel(
                        this,
                        item.Key,
                        item.FileName,
                        item.IsTransform,
                        captured.ToString("h:mm tt", System.Globalization.CultureInfo.InvariantCulture),
                        item.Kind,
                        item.FilePath);
                    _tilesByKey[item.Key] = tile;
                }

                tile.CanPrint = item.CanPrint;
                tile.PrintedCount = item.Printed;
                // A tile that can no longer print is unpicked quietly. The count is retaken by
                // ApplyFilter below.
                if (!item.CanPrint)
                {
                    tile.IsSelected = false;
                }

                fresh.Add(tile);
            }
        }
        finally
        {
            _bulkSelecting = false;
        }

        // A photo that left the folder goes with its tile.
        foreach (var key in _tilesByKey.Keys.Where(k => !seen.Contains(k)).ToList())
        {
            _tilesByKey.Remove(key);
        }

        _allTiles = fresh;
        HasNoPrinters = hasNoPrinters;
        ShowsNewDesign = NewDesignWindow is not null && fresh.Any(MayRemake);
        OpenNewDesignCommand.NotifyCanExecuteChanged();
        var filter = _filterOnLoad;
        _filterOnLoad = null;
        // A filter asked for before load is used once. Setting Filter runs ApplyFilter through
        // OnFilterChanged, so the else isn't needed.
        if (filter is { } wanted && wanted != Filter)
        {
            Filter = wanted;
        }
        else
        {
            ApplyFilter(rechunkAlways: false);
        }
    }

    /// <summary>Cuts the tiles by the kind the filter picks and rebuilds the chip row, and unpicks a selection the filter is about to hide.</summary>
    private void ApplyFilter(bool rechunkAlways)
    {
        var prints = _allTiles.Count(t => t.Kind == PhotosFilter.Prints);
        var photos = _allTiles.Count(t => t.Kind == PhotosFilter.Photos);
        var ai = _allTiles.Count(t => t.Kind == PhotosFilter.Ai);
        var kinds = (prints > 0 ? 1 : 0) + (photos > 0 ? 1 : 0) + (ai > 0 ? 1 : 0);

        // With one kind in the folder the filter would pick nothing, so it isn't offered and the grid stays on all.
        if (kinds < 2 && Filter != PhotosFilter.All)
        {
            Filter = PhotosFilter.All;
            return;
        }

        var next = Filter == PhotosFilter.All ? _allTiles : _allTiles.Where(t => t.Kind == Filter).ToList();

        // A hidden tile can't stay picked: leaving it picked would print photos the screen doesn't show.
        _bulkSelecting = true;
        try
        {
            foreach (var tile in _allTiles.Where(t => t.IsSelected && t.Kind != Filter && Filter != PhotosFilter.All))
            {
                tile.IsSelected = false;
            }
        }
        finally
        {
            _bulkSelecting = false;
        }

        // This compares object identity, so a tile whose fields changed but which kept its place
        // doesn't rebuild rows.
        var changed = !next.SequenceEqual(_tiles);
        _tiles = next;
        PhotoCount = next.Count;
        OnTileSelectionChanged();

        UpdateFilterChips(kinds >= 2, prints, photos, ai);
        if (changed || rechunkAlways)
        {
            Rechunk();
        }

        // The viewer is told last, after _tiles is final, so it pages through what the grid shows.
        Viewer.OnTilesChanged();
    }

    /// <summary>Rebuilds the chip list from the folder's own counts, so a kind that has none isn't offered.</summary>
    private void UpdateFilterChips(bool shows, int prints, int photos, int ai)
    {
        var chips = new List<PhotosFilterChip>();
        if (shows)
        {
            chips.Add(new PhotosFilterChip(PhotosFilter.All, $"All {_allTiles.Count}", Filter == PhotosFilter.All));
            if (prints > 0)
            {
                chips.Add(new PhotosFilterChip(PhotosFilter.Prints, $"Prints {prints}", Filter == PhotosFilter.Prints));
            }

            if (photos > 0)
            {
                chips.Add(new PhotosFilterChip(PhotosFilter.Photos, $"Photos {photos}", Filter == PhotosFilter.Photos));
            }

            if (ai > 0)
            {
                chips.Add(new PhotosFilterChip(PhotosFilter.Ai, $"AI {ai}", Filter == PhotosFilter.Ai));
            }
        }

        // The chip list is replaced only when it differs, which avoids flicker on every 2 s
        // refresh. This relies on the chip's equality.
        if (!chips.SequenceEqual(Filters))
        {
            Filters.Clear();
            foreach (var chip in chips)
            {
                Filters.Add(chip);
            }
        }

        ShowsFilters = shows;
    }

    private void Rechunk()
    {
        // This rounds up. For example, 13 tiles in 6 columns gives 3 rows, and the last row holds
        // 1.
        var rowCount = (_tiles.Count + _columns - 1) / _columns;
        for (var row = 0; row < rowCount; row++)
        {
            var start = row * _columns;
            var wrapped = _tiles.GetRange(start, Math.Min(_columns, _tiles.Count - start));
            if (row >= Rows.Count)
            {
                Rows.Add(new PrintPhotoRowViewModel(wrapped));
            }
            else if (!Rows[row].Tiles.SequenceEqual(wrapped))
            {
                Rows[row] = new PrintPhotoRowViewModel(wrapped);
            }
        }

        while (Rows.Count > rowCount)
        {
            Rows.RemoveAt(Rows.Count - 1);
        }
    }

    private static string Sheets(int count) => $"{count} sheet{(count == 1 ? string.Empty : "s")}";

    /// <summary>
    /// A new design is made from a guest's own photo or print on this PC: not from an AI photo, an AI
    /// print sheet or another new design.
    /// </summary>
    internal static bool MayRemake(PrintPhotoTileViewModel tile) =>
        tile.FilePath is not null && tile.Kind != PhotosFilter.Ai
        && !NewDesign.IsKey(tile.LocalMediaKey) && !SysaVan.Booth.Services.Capture.AiPrint.CaptureAiPrint.IsKey(tile.LocalMediaKey);

    private static Func<Action, Task> BuildDispatcherInvoker()
    {
        return action =>
        {
            var app = Application.Current;
            // With no WPF application, as in a host without one, the action runs on the calling
            // thread.
            return app is null ? RunInline(action) : app.Dispatcher.InvokeAsync(action).Task;
        };
    }

    private static Task RunInline(Action action)
    {
        action();
        return Task.CompletedTask;
    }

    private sealed record PhotoItem(string Key, string FileName, bool IsTransform, DateTimeOffset CreatedAt, bool CanPrint, int Printed, PhotosFilter Kind, string? FilePath = null);
}
