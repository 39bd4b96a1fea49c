using System.IO;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Services;
using SysaVan.Booth.Services.EventSession;
using SysaVan.Booth.Services.LocalServer;
using SysaVan.Booth.Services.Network;
using SysaVan.Booth.Services.Network.Models;
using SysaVan.Booth.Services.OfflineStation;

namespace SysaVan.Booth.ViewModels;

/// <summary>
/// Offline Active Start ViewModel. Owns the Stop / Start / BackToEvents lifecycle plus the
/// dual QR display and the public-network chrome banner.
///
/// Chrome:
/// <list type="bullet">
///   <item><description>Stop pill while active; Start pill while stopped + prior event known.</description></item>
///   <item><description>Back to Events pill while stopped.</description></item>
///   <item><description>Status dot reflecting <see cref="HasActiveEventSession"/>, pulsing while running.</description></item>
///   <item><description>Public network banner + Open Network Settings pill.</description></item>
/// </list>
///
/// Stopped state retains event / Wi-Fi / QR fields (frozen snapshot) and routes Start through
/// <see cref="IEventSessionService.StartOfflineAsync"/> with explicit credentials/folder.
///
/// The view binds to <see cref="StopEventCommand"/> etc. via the standard command pattern; the VM
/// contains no reference to any view or window. <see cref="BackToEventsRequested"/> is the sole
/// supported hook the parent frame uses to navigate back to the Events landing.
/// </summary>
/// <remarks>
/// All UI-affecting state changes from background threads (event session state, endpoint and
/// network profile changes) are marshalled through the <c>uiInvoke</c> delegate. The public
/// constructor builds it from the current dispatcher.
/// </remarks>
public sealed partial class OfflineActiveDashboardViewModel : ObservableObject, IDisposable
{
    private readonly IEventSessionService _eventSession;
    private readonly IBoothModeStore _modeStore;
    private readonly INetworkAddressProvider _lanAddress;
    private readonly IKestrelEndpointInfo _kestrelInfo;
    private readonly IQrCodeBuilder _qrBuilder;
    private readonly IQrCodeRenderer _qrRenderer;
    private readonly IConfirmationDialogService _confirm;
    private readonly IFileSaveDialogService _saveDialog;
    private readonly INetworkProfileProvider _networkProfile;
    private readonly IExternalUrlOpener _urlOpener;
    private readonly ILogger<OfflineActiveDashboardViewModel> _log;
    private readonly Func<Action, Task> _uiInvoke;
    private EventHandler? _networkProfileChangedHandler;
    private string? _currentEventNameCache;
    private string? _currentWatchFolderCache;
    private WifiCredentials? _currentWifiCredentialsCache;
    /// <summary>
    /// EventId for which the current display fields were last hydrated. A change of this value
    /// to a different event triggers a reset so that stale EventName / Wi-Fi / QR state from a
    /// previous session does not leak through.
    /// </summary>
    private string? _hydratedEventId;
    private OfflineStoppedSnapshot? _stoppedSnapshot;
    private bool _isStopping;
    private bool _isStarting;
    private bool _disposed;

    /// <summary>
    /// Snapshot of the last-running offline event retained after stop so the VM can
    /// show the Start chrome + the user can re-launch the LAN listener with the same
    /// Wi-Fi credentials cached at last start (and therefore the same QR payload).
    /// </summary>
    internal sealed record OfflineStoppedSnapshot(
        string EventName,
        string WatchFolder,
        WifiCredentials WifiCredentials,
        System.Net.IPAddress? LanIp,
        int? BoundPort);

    /// <summary>
    /// Production constructor — captures the current dispatcher and wires
    /// it as the marshalling target for background-thread change events.
    /// </summary>
    public OfflineActiveDashboardViewModel(
        IEventSessionService eventSession,
        IBoothModeStore modeStore,
        INetworkAddressProvider lanAddress,
        IKestrelEndpointInfo kestrelInfo,
        IQrCodeBuilder qrBuilder,
        IQrCodeRenderer qrRenderer,
        IConfirmationDialogService confirm,
        IFileSaveDialogService saveDialog,
        INetworkProfileProvider networkProfile,
        IExternalUrlOpener urlOpener,
        ILogger<OfflineActiveDashboardViewModel> log)
        : this(
            eventSession,
            modeStore,
            lanAddress,
            kestrelInfo,
            qrBuilder,
            qrRenderer,
            confirm,
            saveDialog,
            networkProfile,
            urlOpener,
            log,
            BuildDispatcherInvoker(System.Windows.Threading.Dispatcher.CurrentDispatcher))
    {
    }

    /// <summary>
    /// Test/explicit-marshalling constructor. The <paramref name="uiInvoke"/> delegate is
    /// responsible for hopping to the UI thread (or running inline when already on it).
    /// </summary>
    internal OfflineActiveDashboardViewModel(
        IEventSessionService eventSession,
        IBoothModeStore modeStore,
        INetworkAddressProvider lanAddress,
        IKestrelEndpointInfo kestrelInfo,
        IQrCodeBuilder qrBuilder,
        IQrCodeRenderer qrRenderer,
        IConfirmationDialogService confirm,
        IFileSaveDialogService saveDialog,
        INetworkProfileProvider networkProfile,
        IExternalUrlOpener urlOpener,
        ILogger<OfflineActiveDashboardViewModel> log,
        Func<Action, Task> uiInvoke)
    {
        _eventSession = eventSession;
        _modeStore = modeStore;
        _lanAddress = lanAddress;
        _kestrelInfo = kestrelInfo;
        _qrBuilder = qrBuilder;
        _qrRenderer = qrRenderer;
        _confirm = confirm;
        _saveDialog = saveDialog;
        _networkProfile = networkProfile;
        _urlOpener = urlOpener;
        _log = log;
        _uiInvoke = uiInvoke;

        _eventSession.StateChanged += OnEventSessionStateChanged;
        // The lambda is kept in a field so Dispose can unsubscribe the same delegate instance.
        _networkProfileChangedHandler = (_, _) => _uiInvoke(() => IsNetworkPublic = _networkProfile.IsPublicProfileActive);
        _networkProfile.Changed += _networkProfileChangedHandler;
        // This is read once synchronously so the banner is correct before any Changed event
        // arrives.
        IsNetworkPublic = _networkProfile.IsPublicProfileActive;
        _kestrelInfo.Changed += OnEndpointChanged;

        // Initial snapshot so first paint reflects current state instead of stale fields.
        ApplyEventSessionSnapshot();
    }

    [ObservableProperty] private bool _hasActiveEventSession;
    [ObservableProperty] private bool _isRunning;
    [ObservableProperty] private bool _isNetworkPublic;

    [ObservableProperty] private string _eventNameDisplay = "Local Event";
    [ObservableProperty] private string _wifiSsidDisplay = string.Empty;
    [ObservableProperty] private string _galleryUrlDisplay = string.Empty;
    [ObservableProperty] private string _localServerEndpointDisplay = "Local server starting…";

    [ObservableProperty] private BitmapImage? _wifiQrImage;
    [ObservableProperty] private BitmapImage? _urlQrImage;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStartError))]
    private string? _startErrorMessage;

    /// <summary>True when an inline start error is shown. Drives the slim error band collapse/expand.</summary>
    public bool HasStartError => !string.IsNullOrEmpty(StartErrorMessage);

    /// <summary>
    /// True while an event is still running. Drives the primary Stop pill; the Start
    /// pill replaces it once stopped and a prior snapshot is available (see <see cref="ShowStartChrome"/>).
    /// </summary>
    public bool ShowStopChrome => HasActiveEventSession;

    /// <summary>
    /// True when no event is running, so the user can navigate back via
    /// <see cref="BackToEventsRequested"/>.
    /// </summary>
    public bool ShowBackChrome => !HasActiveEventSession;

    /// <summary>
    /// True when the stopped snapshot is cached and a Start re-entry is meaningful.
    /// </summary>
    public bool ShowStartChrome => !HasActiveEventSession && _stoppedSnapshot is not null;

    /// <summary>Status pill text.</summary>
    public string StatusPillText => IsRunning ? "Event running" : "Event stopped";

    /// <summary>True while the running status dot should pulse.</summary>
    public bool ShouldPulseStatusDot => IsRunning;

    partial void OnHasActiveEventSessionChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowStopChrome));
        OnPropertyChanged(nameof(ShowBackChrome));
        OnPropertyChanged(nameof(ShowStartChrome));
        // These are the CanExecute methods that depend on HasActiveEventSession.
        StopEventCommand.NotifyCanExecuteChanged();
        BackToEventsCommand.NotifyCanExecuteChanged();
        StartEventCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsRunningChanged(bool value)
    {
        OnPropertyChanged(nameof(StatusPillText));
        OnPropertyChanged(nameof(ShouldPulseStatusDot));
    }

    [RelayCommand]
    private void OpenNetworkSettings()
    {
        try
        {
            _urlOpener.Open(_networkProfile.NetworkSettingsUri);
        }
        catch (Exception ex)
        {
            // A failure to open settings is only logged, so the banner never blocks the UI.
            _log.LogWarning(ex, "OpenNetworkSettings threw");
        }
    }

    /// <summary>Raised by <see cref="BackToEventsCommand"/> after local mode state is closed.</summary>
    public event EventHandler? BackToEventsRequested;

    /// <summary>
    /// Snapshot changes do not go through an observable property, so ShowStartChrome and the Start
    /// command have to be notified by hand.
    /// </summary>
    private void RaiseStoppedSnapshotChanged()
    {
        // Stopped snapshot lifecycle affects ShowStartChrome and the Start command.
        OnPropertyChanged(nameof(ShowStartChrome));
        StartEventCommand.NotifyCanExecuteChanged();
    }

    private void OnEventSessionStateChanged(object? sender, EventArgs e)
    {
        _uiInvoke(ApplyEventSessionSnapshot);
    }

    private void OnEndpointChanged(object? sender, EventArgs e)
    {
        _uiInvoke(ApplyEventSessionSnapshot);
    }

    private void ApplyEventSessionSnapshot()
    {
        // Dispatcher work queued before Dispose can still run after it, so late ticks are ignored
        // here.
        if (_disposed) return;

        // Read transient state once per tick so back-to-back reads cannot see different
        // snapshots while the EventSession is bouncing through a start/stop transition.
        var eventId = _eventSession.CurrentEventId;
        var wifiCreds = _eventSession.CurrentOfflineWifiCredentials;
        var eventName = _eventSession.CurrentOfflineEventName;
        var watchFolder = _eventSession.CurrentWatchFolder;
        // Wipe hydrated fields when EventId flips so previous EventName/Wi-Fi/QR state
        // does not leak into a different event.
        if (eventId is not null
            && _hydratedEventId is not null
            && !string.Equals(eventId, _hydratedEventId, StringComparison.Ordinal))
        {
            // The snapshot is dropped before the reset so Start cannot relaunch the previous event
            // once a different one is live.
            if (_stoppedSnapshot is not null)
            {
                _stoppedSnapshot = null;
                RaiseStoppedSnapshotChanged();
            }
            ResetEventScopedFields();
        }

        // The first tick after StopAsync sees EventId = null. Cache the just-stopped
        // event so we can resurface it as the Start snapshot.
        if (eventId is null && HasActiveEventSession && _currentWifiCredentialsCache is not null)
        {
            // Order matters here. This check must run before HasActiveEventSession is updated
            // below, because HasActiveEventSession is what still reports "was running" on the
            // first tick with a null EventId. If the assignments below moved above this block, the
            // stopped snapshot would never be captured.
            _stoppedSnapshot = new OfflineStoppedSnapshot(
                _currentEventNameCache ?? "Local Event",
                _currentWatchFolderCache ?? string.Empty,
                _currentWifiCredentialsCache,
                _lanAddress.GetPreferredLanAddress(),
                _kestrelInfo.BoundPort);
            RaiseStoppedSnapshotChanged();
        }

        // These must be set only after the snapshot capture above, for the reason given there.
        HasActiveEventSession = eventId is not null;
        IsRunning = eventId is not null;

        if (eventId is not null && wifiCreds is not null)
        {
            _currentEventNameCache = eventName ?? "Local Event";
            _currentWatchFolderCache = watchFolder;
            _currentWifiCredentialsCache = wifiCreds;
            _hydratedEventId = eventId;
            EventNameDisplay = _currentEventNameCache;
            WifiSsidDisplay = wifiCreds.Ssid;

            var lanIp = _lanAddress.GetPreferredLanAddress();
            var port = _kestrelInfo.BoundPort;
            GalleryUrlDisplay = lanIp is not null && port is not null
                ? $"http://{lanIp}:{port}/"
                : string.Empty;
            LocalServerEndpointDisplay = lanIp is not null && port is not null
                ? $"Local server running at {lanIp}:{port}"
                : "Local server starting…";

            var wifiPayload = _qrBuilder.BuildWifiPayload(wifiCreds);
            // On-screen QR codes use module scale 4, and the PNG exports use 10.
            WifiQrImage = _qrRenderer.Render(wifiPayload, 4);
            // There is no URL QR until the endpoint is known. A later endpoint Changed event
            // re-runs this method and fills it in.
            UrlQrImage = !string.IsNullOrEmpty(GalleryUrlDisplay)
                ? _qrRenderer.Render(_qrBuilder.BuildUrlPayload(GalleryUrlDisplay), 4)
                : null;
        }
        else if (eventId is null && _stoppedSnapshot is not null)
        {
            EventNameDisplay = _stoppedSnapshot.EventName;
            WifiSsidDisplay = _stoppedSnapshot.WifiCredentials.Ssid;
            var lanIp = _stoppedSnapshot.LanIp;
            var port = _stoppedSnapshot.BoundPort;
            GalleryUrlDisplay = lanIp is not null && port is not null
                ? $"http://{_stoppedSnapshot.LanIp}:{_stoppedSnapshot.BoundPort}/"
                : string.Empty;
            LocalServerEndpointDisplay = "Local server stopped";
        }
        else
        {
            // This branch is reached with no event and no snapshot, or with an active event whose
            // Wi-Fi credentials are still null.
            ResetEventScopedFields();
        }
    }

    /// <summary>
    /// Reset every event-scoped display field back to its boot-time default. Used when no
    /// event or snapshot is available and on event-id flips that indicate a real
    /// transition between events.
    /// </summary>
    private void ResetEventScopedFields()
    {
        EventNameDisplay = "Local Event";
        WifiSsidDisplay = string.Empty;
        GalleryUrlDisplay = string.Empty;
        LocalServerEndpointDisplay = "Local server starting…";
        WifiQrImage = null;
        UrlQrImage = null;
        StartErrorMessage = null;
        _currentEventNameCache = null;
        _currentWatchFolderCache = null;
        _currentWifiCredentialsCache = null;
    }

    [RelayCommand(CanExecute = nameof(CanStopEvent))]
    private async Task StopEventAsync()
    {
        bool confirmed;
        try
        {
            confirmed = _confirm.Confirm(
                title: "Stop event?",
                message: "Stopping ends the watch folder for this offline event. Guests on the local gallery will lose access. The same Wi-Fi + gallery QR codes are available next time you start.",
                confirmLabel: "Stop event");
        }
        catch (Exception ex)
        {
            // If the dialog fails, the event is not stopped.
            _log.LogError(ex, "Confirmation dialog threw during Offline Stop event");
            return;
        }

        if (!confirmed) return;

        try
        {
            // This flag disables Stop while StopAsync is awaited, so a double click cannot issue
            // two stops.
            _isStopping = true;
            StopEventCommand.NotifyCanExecuteChanged();
            // A zero grace period stops immediately.
            await _eventSession.StopAsync(drainBudget: TimeSpan.Zero, cancellationToken: CancellationToken.None);
        }
        catch (Exception ex)
        {
            // Nothing here changes HasActiveEventSession on failure. It stays whatever the session
            // service last reported.
            _log.LogError(ex, "EventSession.StopAsync threw (offline)");
            StartErrorMessage = "Stop failed unexpectedly. Restart SysaVan to recover.";
            return;
        }
        finally
        {
            // All three commands are re-evaluated, because the stop may have flipped
            // HasActiveEventSession through a StateChanged tick that arrived during the await.
            _isStopping = false;
            StopEventCommand.NotifyCanExecuteChanged();
            BackToEventsCommand.NotifyCanExecuteChanged();
            StartEventCommand.NotifyCanExecuteChanged();
        }
    }

    private bool CanStopEvent() => HasActiveEventSession && !_isStopping;

    [RelayCommand(CanExecute = nameof(CanBackToEvents))]
    private async Task BackToEventsAsync()
    {
        try
        {
            // The event is stopped first, so the mode store is not refused with SessionActive for
            // an event this view still owns.
            if (_eventSession.CurrentEventId is not null)
            {
                await _eventSession.StopAsync(drainBudget: TimeSpan.Zero, cancellationToken: CancellationToken.None);
            }

            var modeResult = await _modeStore.SetAsync(BoothMode.Online, cancellationToken: CancellationToken.None);
            // On refusal, the snapshot and fields are kept so the operator can still see and
            // restart the event.
            if (modeResult is BoothModeChangeResult.SessionActive)
            {
                StartErrorMessage = "Could not return to Online mode because an event is still active. Restart SysaVan to recover.";
                return;
            }

            // Clear the stopped snapshot so the Offline chrome can no longer launch Start
            // for the event the operator just walked away from.
            _stoppedSnapshot = null;
            // The hydrated id is cleared so the next event to start hydrates without being treated
            // as an id flip.
            _hydratedEventId = null;
            RaiseStoppedSnapshotChanged();
            ResetEventScopedFields();

            // This is raised only after the mode change succeeded and local state was cleared.
            BackToEventsRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Offline BackToEvents failed");
            StartErrorMessage = "Could not return to Online mode. Restart SysaVan to recover.";
        }
        finally
        {
            BackToEventsCommand.NotifyCanExecuteChanged();
            StartEventCommand.NotifyCanExecuteChanged();
        }
    }

    private bool CanBackToEvents() => !HasActiveEventSession;

    [RelayCommand(CanExecute = nameof(CanStartEvent))]
    private async Task StartEventAsync()
    {
        // This guard runs even though CanExecute already requires a snapshot, because the command
        // can be executed directly.
        if (_stoppedSnapshot is not { } snapshot)
        {
            StartErrorMessage = "No previous offline event to resume.";
            return;
        }

        try
        {
            _isStarting = true;
            StartEventCommand.NotifyCanExecuteChanged();
            // The previous error is cleared so a retry does not show a stale message while
            // awaiting.
            StartErrorMessage = null;

            var result = await _eventSession.StartOfflineAsync(
                snapshot.EventName,
                snapshot.WatchFolder,
                snapshot.WifiCredentials,
                CancellationToken.None);

            // On Ok, the display updates arrive through StateChanged rather than from here. A
            // result not listed below leaves the error message cleared.
            switch (result)
            {
                case EventSessionStartResult.Ok:
                    StartErrorMessage = null;
                    return;
                case EventSessionStartResult.FolderMissing folderMissing:
                    // The snapshot is kept on failure, so Start stays available after the folder
                    // is fixed.
                    StartErrorMessage = $"Watch folder not found: {folderMissing.Folder}. Pick a new folder from Setup.";
                    return;
                case EventSessionStartResult.FolderUnreadable folderUnreadable:
                    StartErrorMessage = $"Watch folder unreadable: {folderUnreadable.Folder}. Check permissions.";
                    return;
                case EventSessionStartResult.AlreadyActive:
                    StartErrorMessage = "Another event is already running. Stop it first.";
                    return;
            }
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "EventSession.StartOfflineAsync threw");
            StartErrorMessage = "Start failed unexpectedly.";
            return;
        }
        finally
        {
            _isStarting = false;
            StartEventCommand.NotifyCanExecuteChanged();
        }
    }

    private bool CanStartEvent() => !HasActiveEventSession && _stoppedSnapshot is not null && !_isStarting;

    [RelayCommand]
    private async Task DownloadWifiQrAsync()
    {
        // Prefer the currently-live cached creds. After Stop, fall back to the immutable
        // snapshot so a QR PNG export still works for the just-stopped event.
        var creds = _currentWifiCredentialsCache ?? _stoppedSnapshot?.WifiCredentials;
        if (creds is null) return;

        var payload = _qrBuilder.BuildWifiPayload(creds);
        var pngBytes = _qrRenderer.RenderPng(payload, moduleScale: 10);
        if (pngBytes is null) return;

        // The suggested file name embeds the SSID as is.
        var path = _saveDialog.PromptForSavePath(
            suggestedFileName: $"wifi-qr-{creds.Ssid}.png",
            filter: "PNG image (*.png)|*.png");
        if (path is null) return;

        try
        {
            // A failed write is only logged, and the user gets no message.
            await File.WriteAllBytesAsync(path, pngBytes);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "DownloadWifiQrAsync write failed: {Path}", path);
        }
    }

    [RelayCommand]
    private async Task DownloadUrlQrAsync()
    {
        // The displayed URL is used, so in the stopped state this exports the snapshot URL.
        // Nothing is exported while the URL is empty.
        var url = GalleryUrlDisplay;
        if (string.IsNullOrEmpty(url)) return;

        var pngBytes = _qrRenderer.RenderPng(_qrBuilder.BuildUrlPayload(url), moduleScale: 10);
        if (pngBytes is null) return;

        var path = _saveDialog.PromptForSavePath(
            suggestedFileName: "gallery-qr.png",
            filter: "PNG image (*.png)|*.png");
        if (path is null) return;

        try
        {
            await File.WriteAllBytesAsync(path, pngBytes);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "DownloadUrlQrAsync write failed: {Path}", path);
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _eventSession.StateChanged -= OnEventSessionStateChanged;
        _kestrelInfo.Changed -= OnEndpointChanged;
        if (_networkProfileChangedHandler is not null)
        {
            _networkProfile.Changed -= _networkProfileChangedHandler;
            _networkProfileChangedHandler = null;
        }
        // The flag is set after unsubscribing, and a repeat call returns early.
        _disposed = true;
    }

    /// <summary>
    /// The delegate runs the action inline when already on the dispatcher thread, and queues it
    /// with InvokeAsync otherwise. Event handlers discard the returned Task, so exceptions thrown
    /// from a queued action are not observed by them.
    /// </summary>
    private static Func<Action, Task> BuildDispatcherInvoker(System.Windows.Threading.Dispatcher dispatcher)
    {
        return action =>
        {
            if (dispatcher.CheckAccess())
            {
                action();
                return Task.CompletedTask;
            }
            return dispatcher.InvokeAsync(action).Task;
        };
    }
}
