/*
 * Backs the live event dashboard: the constructor stores the injected services, subscribes to
 * session, queue, subscription, connectivity, network-profile and optional signal events, then
 * seeds the offline, public-network and lapsed flags and the session snapshot. Event handlers that
 * touch bound state go through the `_uiInvoke` delegate so updates run on the UI thread. The event
 * commands (stop, pause, resume, back, start guard) read the same session flags and the
 * `_isStopping` field, and `RaiseDashboardHeaderChromeBindings` re-evaluates the header visibility
 * properties and command availability when those flags change. Command failures are logged and
 * swallowed rather than rethrown into the UI.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services;
using SysaVan.Booth.Services.Capture;
using SysaVan.Booth.Services.Connectivity;
using SysaVan.Booth.Services.Diagnostics;
using SysaVan.Booth.Services.EventSession;
using SysaVan.Booth.Services.Export;
using SysaVan.Booth.Services.LocalServer;
using SysaVan.Booth.Services.Network;
using SysaVan.Booth.Services.Print;
using SysaVan.Booth.Services.Share;
using SysaVan.Booth.Services.Storage;
using SysaVan.Booth.Services.Sync;
using SysaVan.Booth.Services.Upload;
using SysaVan.Booth.Services.Variants;
using SysaVan.Booth.ViewModels.Capture;

namespace SysaVan.Booth.ViewModels;

/// <summary>
/// "Active event" dashboard page: the live operator-facing telemetry that an
/// event operator wants on screen during a shoot.
/// </summary>
public sealed partial class ActiveEventDashboardViewModel : ObservableObject, IDisposable
{
    private readonly object _lock = new();
    /// <summary>
    /// Uses a case-insensitive comparer, so printer names that differ only in letter case count as
    /// a single entry.
    /// </summary>
    private readonly HashSet<string> _printersSeenThisEvent = new(StringComparer.OrdinalIgnoreCase);

    [ObservableProperty]
    private string _eventNameDisplay = string.Empty;

    [ObservableProperty]
    private string _transformRetryWarning = string.Empty;

    /// <summary>
    /// Setting AutoPrintLine also raises a change for ShowsAutoPrintLine, so bindings on that
    /// derived flag refresh together with the text.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsAutoPrintLine))]
    private string _autoPrintLine = string.Empty;

    /// <summary>
    /// Setting PrintLimitLine likewise raises a change for ShowsPrintLimitLine.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsPrintLimitLine))]
    private string _printLimitLine = string.Empty;

    [ObservableProperty]
    private bool _liveGalleryEnabled = true;

    public ObservableCollection<PrintPrinterRowViewModel> PrintPrinterRows { get; } = new();

    public ObservableCollection<PrintJobRowViewModel> PrintWaitingJobs { get; } = new();

    [ObservableProperty]
    private string _printCountLine = string.Empty;

    [ObservableProperty]
    private string _printCardFooter = string.Empty;

    private readonly Dictionary<long, string> _printJobNameCache = new();
    /// <summary>
    /// A ConcurrentDictionary, so single reads and writes on it are thread-safe without an outside
    /// lock.
    /// </summary>
    private readonly ConcurrentDictionary<long, DateTimeOffset> _printAgainPressedAt = new();

    /// <summary>
    /// Shows a dash until a speed value is assigned.
    /// </summary>
    [ObservableProperty]
    private string _uploadSpeedMbpsDisplay = "—";

    [ObservableProperty]
    private string _uploadSpeedSubtext = string.Empty;

    [ObservableProperty]
    private string _connectionTestStatus = string.Empty;

    [ObservableProperty]
    private string _galleryUrl = string.Empty;

    [ObservableProperty]
    private string _sharingStationUrl = string.Empty;

    /// <summary>
    /// Setting RefreshNotice also raises a change for HasRefreshNotice.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasRefreshNotice))]
    private string _refreshNotice = string.Empty;

    public ObservableCollection<UploadRowViewModel> UploadRows { get; } = new();

    public ObservableCollection<ShareRowViewModel> ShareRows { get; } = new();

    public ObservableCollection<TransformRowViewModel> TransformRows { get; } = new();

    public ObservableCollection<FolderCopyStatus> FolderCopyLines { get; } = new();

    [ObservableProperty]
    private QueueTileState _uploadsTile = QueueTileState.Stopped;

    [ObservableProperty]
    private QueueTileState _sharingTile = QueueTileState.Stopped;

    [ObservableProperty]
    private QueueTileState _aiTile = QueueTileState.Stopped;

    [ObservableProperty]
    private string _queuesFooter = string.Empty;

    public ObservableCollection<PrintPictureViewModel> LatestPictures { get; } = new();

    /// <summary>
    /// The latest-pictures grid starts at four columns by one row.
    /// </summary>
    [ObservableProperty]
    private int _latestColumns = 4;

    [ObservableProperty]
    private int _latestRows = 1;

    private List<PrintPictureViewModel> _latestPhotoCandidates = new();
    private bool _latestTwoRowsFit = true;

    public ObservableCollection<PrintPictureViewModel> PrintUpNext { get; } = new();

    [ObservableProperty]
    private string _lastPhotoLine = string.Empty;

    [ObservableProperty]
    private string _speedTestMbps = string.Empty;

    [ObservableProperty]
    private string _speedTestTestedAt = string.Empty;

    [ObservableProperty]
    private string _speedTestProblem = string.Empty;

    /// <summary>
    /// Chains to the internal constructor and supplies a UI invoker built from
    /// Dispatcher.CurrentDispatcher, the dispatcher of the calling thread. For that reason this
    /// overload must run on the UI thread, or marshalled updates would target the wrong dispatcher.
    /// </summary>
    public ActiveEventDashboardViewModel(
        IEventSessionService eventSession,
        IUploadQueueRepository uploadRepo,
        IShareQueueRepository shareRepo,
        ISyncManifestStore manifestStore,
        IVariantMediaRepository variantRepo,
        ITransformFailureStore failureStore,
        IDeviceMediaTransformFailuresApiClient transformFailuresApi,
        IUploadQueueObserver queueObserver,
        IUploadQueuePublisher queuePublisher,
        IUploadEngineWaker engineWaker,
        IShareRelayWaker shareRelayWaker,
        IExternalUrlOpener urlOpener,
        IConfiguration configuration,
        IUploadThroughputProvider throughput,
        IConnectionTestService connectionTest,
        SubscriptionStatusService subscriptionStatus,
        IConnectivityProvider connectivity,
        INetworkProfileProvider networkProfile,
        IConfirmationDialogService confirm,
        PendingQueueViewModel pendingQueue,
        IClipboardService clipboard,
        IFileSaveDialogService saveDialog,
        IQrCodeRenderer qr,
        ISyncService syncService,
        IPrintQueueRepository printQueue,
        IPrinterConfigRepository printerConfigs,
        ISpoolerGateway spooler,
        IPrintWorkerWaker printWaker,
        IThumbnailCache thumbnails,
        PrintPhotosViewModel printPhotos,
        ILogger<ActiveEventDashboardViewModel> log,
        TimeProvider time,
        ICaptureStartCheck? captureStart = null,
        WaitingAiPrompt? waitingAi = null,
        ICaptureEventPrinting? capturePrinting = null,
        EventRefreshSignal? eventRefresh = null,
        CaptureStartLineSignal? startLine = null,
        LocalStationAddress? stationAddress = null,
        IFolderLauncher? folderLauncher = null,
        ExportPhotosViewModel? exportPhotos = null,
        FolderCopiesViewModel? folderCopies = null,
        IFolderCopyStatuses? copyStatuses = null,
        IMediaSourceResolver? sources = null)
        : this(eventSession, uploadRepo, shareRepo, manifestStore, variantRepo, failureStore, transformFailuresApi,
            queueObserver, queuePublisher, engineWaker, shareRelayWaker, urlOpener, configuration, throughput,
            connectionTest, subscriptionStatus, connectivity, networkProfile, confirm, pendingQueue, clipboard,
            saveDialog, qr, syncService, printQueue, printerConfigs, spooler, printWaker, thumbnails, printPhotos,
            log, time, BuildDispatcherInvoker(Dispatcher.CurrentDispatcher), captureStart, waitingAi,
            capturePrinting, eventRefresh, startLine, stationAddress, folderLauncher, exportPhotos, folderCopies,
            copyStatuses, sources)
    {
    }

    /// <summary>
    /// Takes the UI marshalling delegate explicitly. Every handler below that updates bound state
    /// routes its work through it. Optional services may be null, and every later use of those
    /// fields checks for null first.
    /// </summary>
    internal ActiveEventDashboardViewModel(
        IEventSessionService eventSession,
        IUploadQueueRepository uploadRepo,
        IShareQueueRepository shareRepo,
        ISyncManifestStore manifestStore,
        IVariantMediaRepository variantRepo,
        ITransformFailureStore failureStore,
        IDeviceMediaTransformFailuresApiClient transformFailuresApi,
        IUploadQueueObserver queueObserver,
        IUploadQueuePublisher queuePublisher,
        IUploadEngineWaker engineWaker,
        IShareRelayWaker shareRelayWaker,
        IExternalUrlOpener urlOpener,
        IConfiguration configuration,
        IUploadThroughputProvider throughput,
        IConnectionTestService connectionTest,
        SubscriptionStatusService subscriptionStatus,
        IConnectivityProvider connectivity,
        INetworkProfileProvider networkProfile,
        IConfirmationDialogService confirm,
        PendingQueueViewModel pendingQueue,
        IClipboardService clipboard,
        IFileSaveDialogService saveDialog,
        IQrCodeRenderer qr,
        ISyncService syncService,
        IPrintQueueRepository printQueue,
        IPrinterConfigRepository printerConfigs,
        ISpoolerGateway spooler,
        IPrintWorkerWaker printWaker,
        IThumbnailCache thumbnails,
        PrintPhotosViewModel printPhotos,
        ILogger<ActiveEventDashboardViewModel> log,
        TimeProvider time,
        Func<Action, Task> uiInvoke,
        ICaptureStartCheck? captureStart = null,
        WaitingAiPrompt? waitingAi = null,
        ICaptureEventPrinting? capturePrinting = null,
        EventRefreshSignal? eventRefresh = null,
        CaptureStartLineSignal? startLine = null,
        LocalStationAddress? stationAddress = null,
        IFolderLauncher? folderLauncher = null,
        ExportPhotosViewModel? exportPhotos = null,
        FolderCopiesViewModel? folderCopies = null,
        IFolderCopyStatuses? copyStatuses = null,
        IMediaSourceResolver? sources = null)
    {
        _captureStart = captureStart;
        _sources = sources;
        _stationAddress = stationAddress;
        _folderLauncher = folderLauncher;
        ExportPhotos = exportPhotos;
        FolderCopies = folderCopies;
        _copyStatuses = copyStatuses;
        // The copy-status feed is optional; without it the folder copy list simply stays empty.
        if (_copyStatuses != null)
        {
            _copyStatuses.Changed += OnCopyStatusesChanged;
        }
        _waitingAi = waitingAi;
        _capturePrinting = capturePrinting;
        _eventRefresh = eventRefresh;
        _startLine = startLine;
        _eventSession = eventSession;
        _uploadRepo = uploadRepo;
        _shareRepo = shareRepo;
        _manifestStore = manifestStore;
        _variantRepo = variantRepo;
        _failureStore = failureStore;
        _transformFailuresApi = transformFailuresApi;
        _queueObserver = queueObserver;
        _queuePublisher = queuePublisher;
        _engineWaker = engineWaker;
        _shareRelayWaker = shareRelayWaker;
        _urlOpener = urlOpener;
        _throughput = throughput;
        _connectionTest = connectionTest;
        _subscriptionStatus = subscriptionStatus;
        _connectivity = connectivity;
        _networkProfile = networkProfile;
        _confirm = confirm;
        PendingQueue = pendingQueue;
        _clipboard = clipboard;
        _saveDialog = saveDialog;
        _qr = qr;
        _syncService = syncService;
        _printQueue = printQueue;
        _printerConfigs = printerConfigs;
        _spooler = spooler;
        _printWaker = printWaker;
        _log = log;
        _time = time;
        // Print rows and latest-picture tiles each get their own thumbnail cache, so each decodes
        // at its own width with its own settings.
        _printThumbnails = new ThumbnailImageCache(thumbnails, time, log, PrintRowThumbnailDecodeWidth, 300);
        _latestThumbnails = new ThumbnailImageCache(thumbnails, time, log, LatestPictureDecodeWidth, 32);
        PrintPhotos = printPhotos;
        EventPrinting = new EventAutoPrintCardViewModel(_capturePrinting, _manifestStore, _eventSession, null, _log);
        _uiInvoke = uiInvoke;
        LatestVideo = new VideoViewerViewModel(time, log, uiInvoke);

        // A missing or whitespace-only Help:DashboardStoppedUrl setting falls back to
        // DefaultDashboardHelpUrl.
        var helpUrl = configuration["Help:DashboardStoppedUrl"]?.Trim() ?? string.Empty;
        _dashboardStoppedHelpUrl = string.IsNullOrEmpty(helpUrl) ? DefaultDashboardHelpUrl : helpUrl;

        // `_uiInvoke` is assigned above these subscriptions, because the handlers call it and
        // would fail if it were still unset.
        _eventSession.StateChanged += OnEventSessionStateChanged;
        _queueObserver.Changed += OnQueueObserverChanged;
        _subscriptionStatus.PropertyChanged += OnSubscriptionStatusChanged;
        if (_eventRefresh != null)
        {
            _eventRefresh.Applied += OnEventRefreshApplied;
            _eventRefresh.StatusChanged += OnEventRefreshStatusChanged;
        }
        if (_waitingAi is not null)
        {
            _waitingAi.PropertyChanged += OnWaitingAiChanged;
        }
        if (_stationAddress != null)
        {
            _stationAddress.Changed += OnStationAddressChanged;
        }

        // The lambdas are kept in fields because an event handler can only be removed with the
        // same delegate instance that was added.
        _connectivityChangedHandler = (_, _) => _uiInvoke(() => IsOffline = !_connectivity.IsOnline);
        _connectivity.Changed += _connectivityChangedHandler;
        _networkProfileChangedHandler = (_, _) => _uiInvoke(() => IsNetworkPublic = _networkProfile.IsPublicProfileActive);
        _networkProfile.Changed += _networkProfileChangedHandler;

        // The view model listens to its own property changes so that edits to page inputs can be
        // acted on.
        PropertyChanged += OnEventPageInputChanged;
        // HasLatestPictures is computed from the collection, so it must be raised by hand on every
        // add, remove or reset.
        LatestPictures.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasLatestPictures));

        // Initial values are read after subscribing, so a change that arrives between subscribing
        // and reading is not lost.
        IsLapsed = _subscriptionStatus.IsLapsed;
        IsOffline = !_connectivity.IsOnline;
        IsNetworkPublic = _networkProfile.IsPublicProfileActive;
        ApplyEventSessionSnapshot();
    }

    /// <summary>
    /// Checks run in priority order: stopped, then paused, then offline. An event that is both
    /// paused and offline shows "Event paused".
    /// </summary>
    public string StatusHeaderLabel
    {
        get
        {
            if (!HasActiveEventSession)
            {
                return "Event stopped";
            }
            if (IsEventPaused)
            {
                return "Event paused";
            }
            if (IsOffline)
            {
                return "Offline — queueing";
            }
            return "Event running";
        }
    }

    /// <summary>
    /// Pulses whenever an event is running, including while offline and queueing.
    /// </summary>
    public bool ShouldPulseStatusDot => HasActiveEventSession && !IsEventPaused;

    /// <summary>
    /// Raises all six header chrome visibility flags and re-queries CanExecute on the five session
    /// commands. It needs to be called after any change to session, paused or starting state, or
    /// buttons keep stale enablement.
    /// </summary>
    private void RaiseDashboardHeaderChromeBindings()
    {
        OnPropertyChanged(nameof(ShowDashboardBackChrome));
        OnPropertyChanged(nameof(ShowDashboardStartChrome));
        OnPropertyChanged(nameof(ShowDashboardPauseChrome));
        OnPropertyChanged(nameof(ShowDashboardResumeChrome));
        OnPropertyChanged(nameof(ShowDashboardStopChrome));
        OnPropertyChanged(nameof(ShowDashboardHelpChrome));
        PauseEventCommand.NotifyCanExecuteChanged();
        ResumeEventCommand.NotifyCanExecuteChanged();
        StopEventCommand.NotifyCanExecuteChanged();
        BackToEventsCommand.NotifyCanExecuteChanged();
        StartEventCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// At 0.95 and above the value is rounded to a whole number: 0.95 gives "1" and 12.4 gives
    /// "12". Math.Round rounds midpoints to even, so 2.5 gives "2". Below 0.95 it keeps one decimal
    /// with a floor of 0.1: 0.94 gives "0.9", while 0.03 and any negative value give "0.1".
    /// Invariant culture keeps the decimal point a dot.
    /// </summary>
    internal static string MbpsDisplay(double mbps)
    {
        if (mbps >= 0.95)
        {
            return Math.Round(mbps).ToString("0", CultureInfo.InvariantCulture);
        }
        return Math.Max(0.1, Math.Round(mbps, 1)).ToString("0.0", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Asks for confirmation, optionally consults the waiting-AI prompt, then stops the session. If
    /// the dialog throws, the stop is abandoned. If SendNowAsync throws, StopAsync is skipped and
    /// the error is logged under the stop message.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStopEvent))]
    private async Task StopEventAsync()
    {
        bool confirmed;
        try
        {
            confirmed = _confirm.Confirm("Stop event?", StopEventMessage(ShowsCameraSettings, ShowPrintCard), "Stop event", true, null);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Confirmation dialog threw during Stop event");
            return;
        }
        if (!confirmed)
        {
            return;
        }

        var eventId = _eventSession.CurrentEventId;
        // The prompt is only consulted when it exists and an event id is present; otherwise the
        // enum's default value is used.
        var answer = _waitingAi is not null && !string.IsNullOrEmpty(eventId)
            ? _waitingAi.Ask(eventId)
            : default(WaitingAiAnswer);
        // "Wait" cancels the stop, and the session keeps running.
        if (answer == WaitingAiAnswer.Wait)
        {
            return;
        }

        try
        {
            // Setting this flag and refreshing CanExecute disables Stop, Pause and Resume while
            // the awaits below are in progress, so a second click cannot start a second stop.
            _isStopping = true;
            StopEventCommand.NotifyCanExecuteChanged();
            // Pending AI work is sent before the session is stopped.
            if (answer == WaitingAiAnswer.SendNow)
            {
                await _waitingAi!.SendNowAsync(eventId!, CancellationToken.None);
            }
            await _eventSession.StopAsync(null, CancellationToken.None);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "EventSession.StopAsync threw");
        }
        finally
        {
            // Runs on success and on failure, so the commands are always re-enabled according to
            // the session state that results.
            _isStopping = false;
            StopEventCommand.NotifyCanExecuteChanged();
            PauseEventCommand.NotifyCanExecuteChanged();
            ResumeEventCommand.NotifyCanExecuteChanged();
        }
    }

    private bool CanStopEvent() => HasActiveEventSession && !_isStopping;

    /// <summary>
    /// The queue sentence mentions the pending card only when prints are shown. For example, with
    /// captureEvent false and prints true, the result is "Stopping ends the watch folder. "
    /// followed by the print-aware queue sentence.
    /// </summary>
    internal static string StopEventMessage(bool captureEvent, bool prints)
    {
        var queueLine = prints
            ? "Photos and messages still in the queue keep sending; prints wait on the pending card."
            : "Photos and messages still in the queue keep sending.";
        if (!captureEvent)
        {
            return "Stopping ends the watch folder. " + queueLine;
        }
        return queueLine;
    }

    /// <summary>
    /// Reads "Sending…" only while the waiting-AI prompt reports IsSending; with no prompt it is
    /// always "Stop event".
    /// </summary>
    public string StopLabel
    {
        get
        {
            var waitingAi = _waitingAi;
            if (waitingAi is null || !waitingAi.IsSending)
            {
                return "Stop event";
            }
            return "Sending…";
        }
    }

    /// <summary>
    /// Only the IsSending change matters here, and the label refresh is marshalled onto the UI
    /// thread.
    /// </summary>
    private void OnWaitingAiChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "IsSending")
        {
            _uiInvoke(() => OnPropertyChanged(nameof(StopLabel)));
        }
    }

    /// <summary>
    /// Marshals a refresh of the pending queue view onto the UI thread.
    /// </summary>
    private void RefreshCarryoverFinishing()
    {
        _uiInvoke(PendingQueue.Refresh);
    }

    /// <summary>
    /// Any exception from the session is logged and not rethrown, so the command's task always
    /// completes normally.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanPauseEvent))]
    private async Task PauseEventAsync()
    {
        try
        {
            await _eventSession.PauseAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "EventSession.PauseAsync threw");
        }
    }

    /// <summary>
    /// Pause and Resume are mutually exclusive through IsEventPaused, and both are disabled while a
    /// stop is in progress.
    /// </summary>
    private bool CanPauseEvent() => HasActiveEventSession && !IsEventPaused && !_isStopping;

    [RelayCommand(CanExecute = nameof(CanResumeEvent))]
    private async Task ResumeEventAsync()
    {
        try
        {
            await _eventSession.ResumeAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "EventSession.ResumeAsync threw");
        }
    }

    private bool CanResumeEvent() => HasActiveEventSession && IsEventPaused && !_isStopping;

    /// <summary>
    /// If the help URL cannot be opened, a warning is logged instead of failing the command.
    /// </summary>
    [RelayCommand]
    private void OpenDashboardHelp()
    {
        try
        {
            _urlOpener.Open(_dashboardStoppedHelpUrl);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "OpenDashboardHelp threw");
        }
    }

    [RelayCommand]
    private void ToggleMore()
    {
        IsMoreOpen = !IsMoreOpen;
    }

    public FolderCopiesViewModel? FolderCopies { get; }

    public bool CanCopyToFolders => FolderCopies is not null;

    /// <summary>
    /// Does nothing unless the copies view model exists, an event has been loaded and a watch
    /// folder is set.
    /// </summary>
    [RelayCommand]
    private void OpenFolderCopies()
    {
        if (FolderCopies is null)
        {
            return;
        }
        var eventId = _hydratedEventId;
        if (eventId == null || string.IsNullOrEmpty(WatchFolderPath))
        {
            return;
        }
        FolderCopies.Open(eventId, WatchFolderPath);
    }

    private void OnCopyStatusesChanged(object? sender, EventArgs e)
    {
        _uiInvoke(RefreshFolderCopyLines);
    }

    /// <summary>
    /// Rebuilds the whole list from the current snapshot, keeping only statuses for the loaded
    /// event. A missing feed yields an empty list. HasFolderCopyLines is raised manually because it
    /// is derived from Count.
    /// </summary>
    private void RefreshFolderCopyLines()
    {
        IReadOnlyList<FolderCopyStatus> statuses = _copyStatuses?.Current ?? Array.Empty<FolderCopyStatus>();
        FolderCopyLines.Clear();
        foreach (var status in statuses.Where(l => l.EventId == _hydratedEventId))
        {
            FolderCopyLines.Add(status);
        }
        OnPropertyChanged(nameof(HasFolderCopyLines));
    }

    public bool HasFolderCopyLines => FolderCopyLines.Count > 0;

    public ExportPhotosViewModel? ExportPhotos { get; }

    public bool CanExportPhotos => ExportPhotos is not null;

    /// <summary>
    /// Shares the same preconditions as OpenFolderCopies. Failures are logged with the event id and
    /// not rethrown.
    /// </summary>
    [RelayCommand]
    private async Task OpenExportAsync()
    {
        if (ExportPhotos is null)
        {
            return;
        }
        var eventId = _hydratedEventId;
        if (eventId == null || string.IsNullOrEmpty(WatchFolderPath))
        {
            return;
        }
        try
        {
            await ExportPhotos.OpenAsync(eventId, WatchFolderPath, EventNameDisplay);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "OpenExport threw for {EventId}", eventId);
        }
    }

    /// <summary>
    /// Does nothing without a folder launcher or a watch folder path. Launch errors are logged with
    /// the path.
    /// </summary>
    [RelayCommand]
    private void OpenPhotosFolder()
    {
        if (_folderLauncher == null || string.IsNullOrEmpty(WatchFolderPath))
        {
            return;
        }
        try
        {
            _folderLauncher.OpenFolder(WatchFolderPath);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "OpenPhotosFolder threw for {Folder}", WatchFolderPath);
        }
    }

    /// <summary>
    /// Opens the OS network settings URI supplied by the network profile provider; failures are
    /// only logged.
    /// </summary>
    [RelayCommand]
    private void OpenNetworkSettings()
    {
        try
        {
            _urlOpener.Open(_networkProfile.NetworkSettingsUri);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "OpenNetworkSettings threw");
        }
    }

    /// <summary>
    /// Starting requires no running session, no start already in progress, and both a stopped event
    /// id and its watch folder being remembered.
    /// </summary>
    private bool CanStartEvent() =>
        !HasActiveEventSession
        && !IsStarting
        && !string.IsNullOrEmpty(_stoppedEventId)
        && !string.IsNullOrEmpty(_stoppedWatchFolder);

    /// <summary>
    /// Clears any error and start notices before raising the navigation request, so they are not
    /// shown on a later return.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanBackToEvents))]
    private void BackToEvents()
    {
        OperationErrorMessage = null;
        StartNotice = null;
        BackToEventsRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Leaving the page is only allowed once the event is stopped.
    /// </summary>
    private bool CanBackToEvents() => !HasActiveEventSession;

    [RelayCommand]
    private void ChangeAutoPrint()
    {
        ChangeAutoPrintRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Re-arms every failed upload row for the current event, stamped with the current UTC time.
    /// When no rows were re-armed it returns early without publishing or waking. Otherwise it
    /// publishes the queue change and then wakes the upload engine. Repository errors are logged.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRetryAllFailed))]
    private void RetryAllFailed()
    {
        var eventId = _eventSession.CurrentEventId;
        if (string.IsNullOrEmpty(eventId))
        {
            return;
        }
        try
        {
            var count = _uploadRepo.RearmAllFailed(eventId, _time.GetUtcNow());
            _log.LogInformation("RetryAllFailed re-armed {Count} failed rows for event {EventId}", count, eventId);
            if (count == 0)
            {
                return;
            }
            _queuePublisher.Publish(eventId);
            _engineWaker.Wake();
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "RetryAllFailed threw for event {EventId}", eventId);
        }
    }

    /// <summary>
    /// Enabled only when failures exist and the event is running.
    /// </summary>
    private bool CanRetryAllFailed() => HasFailures && IsRunning;
}
