/*
 * Holds the injected services and the observable state behind a running event's dashboard, and
 * keeps the values derived from that state current. The toolkit source generator turns each
 * [ObservableProperty] field into a property and calls the matching partial On…Changed hook
 * whenever the value actually changes. Computed getters such as HasFailures or the chrome flags
 * are never stored, so they refresh in the view only because a change to their source property
 * raises them, either through NotifyPropertyChangedFor or an explicit OnPropertyChanged in a hook.
 * StartNotice, IsOffline and _startNoticeSyncedAt share state: the timestamp lets an offline flip
 * rewrite the notice, and clearing the notice drops the timestamp.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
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
using SysaVan.Booth.Services.Sync;
using SysaVan.Booth.Services.Variants;
using SysaVan.Booth.Services.Print;
using SysaVan.Booth.Services.Share;
using SysaVan.Booth.Services.Storage;
using SysaVan.Booth.Services.Upload;
using SysaVan.Booth.ViewModels.Capture;

namespace SysaVan.Booth.ViewModels;

/// <summary>Dashboard for a running event: start/stop, watch folder, status, and the upload + share queues.</summary>
public sealed partial class ActiveEventDashboardViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Collaborators are set once and never reassigned; of them, only _time is read in the hooks
    /// here, for the local time zone in the start notice.
    /// </summary>
    private readonly IEventSessionService _eventSession;
    private readonly IUploadQueueRepository _uploadRepo;
    private readonly IShareQueueRepository _shareRepo;
    private readonly ISyncManifestStore _manifestStore;
    private readonly IVariantMediaRepository _variantRepo;
    private readonly ITransformFailureStore _failureStore;
    private readonly IDeviceMediaTransformFailuresApiClient _transformFailuresApi;
    private readonly IUploadQueueObserver _queueObserver;
    private readonly IUploadQueuePublisher _queuePublisher;
    private readonly IUploadEngineWaker _engineWaker;
    private readonly IShareRelayWaker _shareRelayWaker;
    private readonly IUploadThroughputProvider _throughput;
    private readonly IConnectionTestService _connectionTest;
    private readonly SubscriptionStatusService _subscriptionStatus;
    private readonly IConnectivityProvider _connectivity;
    private readonly INetworkProfileProvider _networkProfile;
    private readonly IConfirmationDialogService _confirm;
    private readonly IClipboardService _clipboard;
    private readonly IFileSaveDialogService _saveDialog;
    private readonly IExternalUrlOpener _urlOpener;
    private readonly IQrCodeRenderer _qr;
    private readonly ISyncService _syncService;
    private readonly IPrintQueueRepository _printQueue;
    private readonly IPrinterConfigRepository _printerConfigs;
    private readonly ISpoolerGateway _spooler;
    private readonly IPrintWorkerWaker _printWaker;
    private readonly ThumbnailImageCache _printThumbnails;
    private readonly ILogger<ActiveEventDashboardViewModel> _log;
    private readonly TimeProvider _time;
    private readonly string _dashboardStoppedHelpUrl;
    private readonly Func<Action, Task> _uiInvoke;
    private readonly ICaptureStartCheck _captureStart;
    private readonly WaitingAiPrompt _waitingAi;
    private readonly ICaptureEventPrinting _capturePrinting;
    private readonly EventRefreshSignal _eventRefresh;
    private readonly CaptureStartLineSignal _startLine;
    private readonly LocalStationAddress _stationAddress;
    private readonly IFolderLauncher _folderLauncher;
    private readonly IFolderCopyStatuses _copyStatuses;
    private ITimer? _pollTimer;
    private string? _hydratedEventId;
    private CancellationTokenSource? _hydrateCts;
    private bool _isStopping;
    [ObservableProperty] private bool _isStarting;
    private bool _disposed;
    private int _printPollTick;

    // Raised when the operator asks to change the auto-print setup.
    public event EventHandler? ChangeAutoPrintRequested;
    /// <summary>
    /// Holding these handlers in fields keeps the exact delegate instances, and removing a handler
    /// from an event needs that same instance.
    /// </summary>
    private EventHandler? _connectivityChangedHandler;
    private EventHandler? _networkProfileChangedHandler;
    private string? _stoppedEventId;
    private string? _stoppedWatchFolder;
    private string? _stoppedEventName;
    private string? _currentWatchFolderCache;
    [ObservableProperty] private ContinueContext _context;
    /// <summary>
    /// Last non-null event picked through Context; a later context with no selection leaves it as
    /// it was.
    /// </summary>
    private EventSummary? _picked;
    [ObservableProperty] private bool _isRunning;
    [ObservableProperty] private bool _hasActiveEventSession;
    [ObservableProperty] private bool _isEventPaused;
    [ObservableProperty] private int _uploadQueueDepth;
    [ObservableProperty] private int _shareQueueDepth;
    [ObservableProperty] private int _failedCount;
    [ObservableProperty] private int _shareFailedCount;
    /// <summary>
    /// TransformEmptyStateText reads UploadedCount, so this extra notification is what keeps that
    /// caption in step.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TransformEmptyStateText))] private int _uploadedCount;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(UploadEmptyStateText))] private bool _anyUploaded;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShareEmptyStateText))] private bool _anyShareSent;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TransformCountsDisplay))] private int _transformedCount;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TransformCountsDisplay))] private int _transformingCount;
    /// <summary>
    /// One change here refreshes the transform caption, HasTransformFailures and whether
    /// RetryFailedTransformsCommand can run.
    /// </summary>
    [ObservableProperty,
     NotifyPropertyChangedFor(nameof(TransformCountsDisplay)),
     NotifyPropertyChangedFor(nameof(HasTransformFailures)),
     NotifyCanExecuteChangedFor(nameof(RetryFailedTransformsCommand))]
    private int _transformFailedCount;

    //False when transforms are off for this event — hides the transform counters.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TransformCountsDisplay))]
    private bool _showTransformCounts;
    private bool _isRetryingTransforms;
    [ObservableProperty] private bool _showPrintCard;
    /// <summary>
    /// volatile, so a manifest written on one thread is seen by reads on other threads without a
    /// stale cached value.
    /// </summary>
    private volatile SyncManifest? _printingManifest;
    [ObservableProperty] private bool _showsCameraSettings;
    /// <summary>
    /// Changing the queued count re-evaluates CancelQueuedPrintsCommand, whose enabled state is
    /// otherwise cached by the command.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CancelQueuedPrintsCommand))] private int _printQueuedCount;

    /// <summary>
    /// Drives both the HasPrintFailures flag and whether RetryFailedPrintsCommand is enabled.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPrintFailures)), NotifyCanExecuteChangedFor(nameof(RetryFailedPrintsCommand))]
    private int _printFailedCount;

    [ObservableProperty] private int _printWaitingCount;

    //True while the Waiting pane is selected instead of a printer row; SelectWaitingPane clears SelectedPrinterRow.
    [ObservableProperty] private bool _isWaitingPaneSelected;

    /// <summary>
    /// HasOfflinePrinters is computed from this count, so it is raised alongside it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasOfflinePrinters))]
    private int _printOfflineCount;

    /// <summary>
    /// Null means no printer row is chosen; HasSelectedPrinter follows it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelectedPrinter))]
    private PrintPrinterRowViewModel? _selectedPrinterRow;

    [ObservableProperty] private bool _hasPrinterRows;

    /// <summary>
    /// The generator exposes this as SelectWaitingPaneCommand for the view to bind.
    /// </summary>
    [RelayCommand]
    private void SelectWaitingPane()
    {
        // Setting the row to null does not trip the reset in OnSelectedPrinterRowChanged, which
        // only clears the pane flag for a non-null row, so the flag set next stays true.
        SelectedPrinterRow = null;
        IsWaitingPaneSelected = true;
    }

    private const int PrintRowThumbnailDecodeWidth = 96;
    [ObservableProperty] private double _uploadSpeedMbps;
    [ObservableProperty] private bool _isTestingConnection;
    [ObservableProperty] private bool _lastConnectionTestFailed;
    [ObservableProperty] private bool _isMoreOpen;
    /// <summary>
    /// Only read when UploadSpeedMbps changes; the generated setter skips the hook when the same
    /// speed is assigned again, so flipping this flag alone does not redraw the display.
    /// </summary>
    private bool _isUploadSpeedStale;
    private DateTimeOffset? _lastTestAt;
    [ObservableProperty] private BitmapImage? _galleryQrCode;
    [ObservableProperty] private BitmapImage? _sharingStationQrCode;
    [ObservableProperty] private bool _isLapsed;
    [ObservableProperty] private bool _isOffline;
    [ObservableProperty] private bool _isNetworkPublic;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasOperationError))] private string? _operationErrorMessage;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasStartNotice))] private string? _startNotice;
    /// <summary>
    /// Set only with a sync time for the start notice; when present, OnIsOfflineChanged rewrites
    /// StartNotice from it, and a null StartNotice clears it.
    /// </summary>
    private DateTimeOffset? _startNoticeSyncedAt;
    [ObservableProperty] private bool _isWatchFolderMissing;
    internal const string DefaultDashboardHelpUrl = "https://help.example/support";
    [ObservableProperty] private bool _galleryUrlCopied;
    [ObservableProperty] private bool _sharingStationUrlCopied;
    private volatile string? _uploadRowsSignature;
    private volatile bool _anyUploadRowUploading;
    private volatile string? _cantOpenSignature;

    internal const int RecentPrintHistoryLimit = 20;

    /// <summary>
    /// Starts as Both, so both capture kinds count as transforming until narrowed.
    /// </summary>
    private volatile CaptureKindFilter _transformingKinds = CaptureKindFilter.Both;

    internal const int LatestCount = 4;
    internal const int LatestPhotosRead = 6;
    internal const int UpNextCount = 4;

    private const int LatestPictureDecodeWidth = 320;
    private const int LatestPhotosEveryTicks = 3;
    private readonly ThumbnailImageCache _latestThumbnails;
    private readonly IMediaSourceResolver _sources;
    private string? _latestSignature;
    private string? _upNextSignature;
    private DateTimeOffset? _newestPhotoAt;
    private int _latestPhotosTick;
    private bool _stoppedWasCapture;
    private volatile bool _anyShareRowSending;
    [ObservableProperty] private int _shareSentCount;
    [ObservableProperty] private int _uploadsDoneCount;
    [ObservableProperty] private bool _isQueuesOpen;
    /// <summary>
    /// The three tab flags are computed from this one value, so each change re-raises all of them.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsUploadsTab)), NotifyPropertyChangedFor(nameof(IsSharingTab)), NotifyPropertyChangedFor(nameof(IsAiTab))]
    private QueuesTab _queuesTab;
    [ObservableProperty] private bool _showsBoothCard;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(LatestTitle)), NotifyPropertyChangedFor(nameof(AllLatestLabel)), NotifyPropertyChangedFor(nameof(LatestEmptyLine))]
    private bool _showsLatestPrints;
    private bool _latestPhotosLandscape;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(EventPhotosWord))]
    private int _eventPhotoCount;
    /// <summary>
    /// Each change re-raises the open flag and the gallery and station flags together, keeping them
    /// consistent with a single value.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsBigQrOpen)), NotifyPropertyChangedFor(nameof(IsBigQrGallery)), NotifyPropertyChangedFor(nameof(IsBigQrStation))]
    private GuestLink? _bigQr;
    private bool _openingLatest;
    [ObservableProperty] private bool _isPrintingOpen;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsPhotosTab)), NotifyPropertyChangedFor(nameof(IsQueueTab)), NotifyPropertyChangedFor(nameof(IsSettingsTab))]
    private PrintingTab _printingTab;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PrintingWindowTitle))] private bool _isPhotosOnly;

    /// <summary>
    /// One window state drives four mutually derived flags, all raised on every change.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSpeedTestOpen)), NotifyPropertyChangedFor(nameof(IsSpeedTestTesting)), NotifyPropertyChangedFor(nameof(IsSpeedTestResult)), NotifyPropertyChangedFor(nameof(IsSpeedTestFailed))]
    private SpeedTestWindow _speedTestWindow;

    /// <summary>
    /// Computed rather than stored; the TransformFailedCount attribute raises it.
    /// </summary>
    public bool HasTransformFailures => TransformFailedCount > 0;

    /// <summary>The transform counters as one caption; empty when they're hidden (transforms off for this event).</summary>
    public string TransformCountsDisplay
        => !ShowTransformCounts
            ? string.Empty
            : $"{TransformedCount} transformed · {TransformingCount} transforming · {TransformFailedCount} failed";

    /// <summary>
    /// Shown only for a non-empty line that CaptureEventPrintingLine.IsPrinting does not treat as
    /// printing.
    /// </summary>
    public bool ShowsAutoPrintLine => AutoPrintLine.Length > 0 && !CaptureEventPrintingLine.IsPrinting(AutoPrintLine);
    public bool ShowsPrintLimitLine => PrintLimitLine.Length > 0;

    public bool HasPrintFailures => PrintFailedCount > 0;

    public bool HasOfflinePrinters => PrintOfflineCount > 0;

    public bool HasSelectedPrinter => SelectedPrinterRow is not null;

    public bool HasFailures => FailedCount > 0;

    public bool HasShareFailures => ShareFailedCount > 0;

    /// <summary>
    /// With no session, Back, Start and Help show; with one, Stop always shows and exactly one of
    /// Pause or Resume shows, chosen by IsEventPaused.
    /// </summary>
    public bool ShowDashboardBackChrome => !HasActiveEventSession;

    public bool ShowDashboardStartChrome => !HasActiveEventSession;

    public bool ShowDashboardPauseChrome => HasActiveEventSession && !IsEventPaused;

    public bool ShowDashboardResumeChrome => HasActiveEventSession && IsEventPaused;

    public bool ShowDashboardStopChrome => HasActiveEventSession;

    public bool ShowDashboardHelpChrome => !HasActiveEventSession;

    public bool HasOperationError => !string.IsNullOrEmpty(OperationErrorMessage);

    public bool HasStartNotice => !string.IsNullOrEmpty(StartNotice);

    public bool HasRefreshNotice => RefreshNotice.Length > 0;

    /// <summary>Folder being watched while an event runs; empty when none is known.</summary>
    public string WatchFolderPath => _currentWatchFolderCache ?? string.Empty;

    public PendingQueueViewModel PendingQueue { get; }

    public PrintPhotosViewModel PrintPhotos { get; }

    /// <summary>
    /// Any count at or below zero, including a negative one, gives the pre-upload hint; for example
    /// 0 shows the render note and 3 shows "All photos transformed."
    /// </summary>
    public string TransformEmptyStateText =>
        UploadedCount <= 0 ? "Photos appear here while AI transforms render after upload." : "All photos transformed.";

    /// <summary>
    /// Switches from the waiting hint to the done line once any share has been sent.
    /// </summary>
    public string ShareEmptyStateText =>
        AnyShareSent ? "All shares sent." : "No share requests yet. Guests can request shares from the iPad sharing station.";

    /// <summary>
    /// Same pattern for uploads, keyed on AnyUploaded.
    /// </summary>
    public string UploadEmptyStateText =>
        AnyUploaded ? "All photos uploaded." : "No active uploads. Drop a photo into the watch folder to start.";

    public event EventHandler? BackToEventsRequested;

    /// <summary>
    /// The event name display is refreshed on every context change, including to null, before the
    /// selection is captured.
    /// </summary>
    partial void OnContextChanged(ContinueContext? value)
    {
        UpdateEventNameDisplay();
        var pick = value?.SelectedEvent;
        if (pick is not null)
            _picked = pick;
    }

    /// <summary>
    /// Generated commands cache their CanExecute result, so each command gated on running state
    /// must be told to re-query, or buttons keep their old enabled state.
    /// </summary>
    partial void OnIsRunningChanged(bool value)
    {
        OnPropertyChanged(nameof(StatusHeaderLabel));
        OnPropertyChanged(nameof(ShouldPulseStatusDot));
        StopEventCommand.NotifyCanExecuteChanged();
        RetryAllFailedCommand.NotifyCanExecuteChanged();
        RetryAllFailedSharesCommand.NotifyCanExecuteChanged();
        RetryFailedTransformsCommand.NotifyCanExecuteChanged();
        PauseEventCommand.NotifyCanExecuteChanged();
        ResumeEventCommand.NotifyCanExecuteChanged();
        BackToEventsCommand.NotifyCanExecuteChanged();
        StartEventCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Session start or end flips every chrome flag and the status header, so all are raised here.
    /// </summary>
    partial void OnHasActiveEventSessionChanged(bool value)
    {
        RaiseDashboardHeaderChromeBindings();
        OnPropertyChanged(nameof(StatusHeaderLabel));
        OnPropertyChanged(nameof(ShouldPulseStatusDot));
    }

    /// <summary>
    /// Pausing changes which of Pause or Resume shows, along with the header and pulse.
    /// </summary>
    partial void OnIsEventPausedChanged(bool value)
    {
        OnPropertyChanged(nameof(StatusHeaderLabel));
        OnPropertyChanged(nameof(ShouldPulseStatusDot));
        RaiseDashboardHeaderChromeBindings();
    }

    /// <summary>
    /// HasFailures has no attribute of its own, so it is raised by hand here together with the
    /// retry command.
    /// </summary>
    partial void OnFailedCountChanged(int value)
    {
        OnPropertyChanged(nameof(HasFailures));
        RetryAllFailedCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Mirrors the upload failure hook for the share queue.
    /// </summary>
    partial void OnShareFailedCountChanged(int value)
    {
        OnPropertyChanged(nameof(HasShareFailures));
        RetryAllFailedSharesCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Picking a printer row leaves the Waiting pane; a null row changes nothing here.
    /// </summary>
    partial void OnSelectedPrinterRowChanged(PrintPrinterRowViewModel? value)
    {
        if (value is not null)
            IsWaitingPaneSelected = false;
    }

    /// <summary>
    /// A stale reading or a non-positive speed shows a dash; for example 0 or a stale 12.5 gives
    /// "—", while a fresh 12.5 goes through MbpsDisplay.
    /// </summary>
    partial void OnUploadSpeedMbpsChanged(double value)
    {
        if (_isUploadSpeedStale || value <= 0)
        {
            UploadSpeedMbpsDisplay = "—";
            return;
        }

        UploadSpeedMbpsDisplay = MbpsDisplay(value);
    }

    /// <summary>
    /// With a sync time known, going offline switches the notice to the saved-data wording and
    /// coming back switches it to the started-offline wording; without one, the notice is left
    /// alone.
    /// </summary>
    partial void OnIsOfflineChanged(bool value)
    {
        if (_startNoticeSyncedAt is { } syncedAt)
            StartNotice = value
                ? SyncResult.UsingSavedNotice(syncedAt, _time.LocalTimeZone)
                : SyncResult.StartedOfflineNotice(syncedAt, _time.LocalTimeZone);

        OnPropertyChanged(nameof(StatusHeaderLabel));
        OnPropertyChanged(nameof(ShouldPulseStatusDot));
    }

    /// <summary>
    /// Clearing the notice forgets its sync time, so a later offline flip cannot bring an old
    /// notice back.
    /// </summary>
    partial void OnStartNoticeChanged(string? value)
    {
        if (value is null)
            _startNoticeSyncedAt = null;
    }

    /// <summary>
    /// WatchFolderPath is computed from the cached folder, so it is re-raised whenever the missing
    /// flag flips.
    /// </summary>
    partial void OnIsWatchFolderMissingChanged(bool value) =>
        OnPropertyChanged(nameof(WatchFolderPath));
}
