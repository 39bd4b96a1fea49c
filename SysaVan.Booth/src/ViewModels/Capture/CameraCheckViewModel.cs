using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Services.Capture;
using SysaVan.Booth.Services.Capture.Kiosk;
using SysaVan.Booth.Services.Compositing;

namespace SysaVan.Booth.ViewModels.Capture;

/// <summary>
/// The operator's Camera Check, over the settings panel, the guest screen or the dashboard. It shows the camera's live view
/// with its zoom, a grid, a test photo and a test video, and holds the guest screen while it is open.
/// </summary>
public sealed partial class CameraCheckViewModel : ObservableObject, IDisposable
{
    /// <summary>The line when a guest session holds the guest screen.</summary>
    public const string SessionLine = "A guest is in a session";

    /// <summary>The line when the camera won't hand out live view's zoom.</summary>
    public const string LiveModeLine = "Zoom needs the camera's live view focus set to Live mode";

    /// <summary>The line when the camera's lens itself isn't on autofocus, so its own ring does the focusing.</summary>
    public const string ManualFocusLine = "The lens is on MF: turn its focus ring, zoomed in to check";

    /// <summary>The line when the camera is not connected.</summary>
    public const string NotConnectedLine = "Camera not connected";

    /// <summary>Live view's focus mode value for <c>Live</c>.</summary>
    public const int LiveAfMode = 1;

    /// <summary>The width a test photo loads at, shown fit.</summary>
    public const int TestPhotoWidth = 2000;

    /// <summary>The width a test photo loads at for Full size.</summary>
    public const int FullSizeCap = 8192;

    /// <summary>How many times the caps are read after live view starts again, a second apart, while the camera isn't ready.</summary>
    public const int CapsTries = 6;

    /// <summary>How often live view's zoom state is read while zoomed in.</summary>
    public static readonly TimeSpan StatePoll = TimeSpan.FromMilliseconds(250);

    /// <summary>How long a test photo stays on screen.</summary>
    public static readonly TimeSpan TestPhotoFor = TimeSpan.FromSeconds(5);

    /// <summary>How long a sent spot is trusted over what the camera reports.</summary>
    public static readonly TimeSpan SpotSettles = TimeSpan.FromSeconds(1);

    /// <summary>The wait between two caps reads after live view starts again.</summary>
    public static readonly TimeSpan CapsRetry = TimeSpan.FromSeconds(1);

    /// <summary>How often what the camera allows is read again while the view is up.</summary>
    public static readonly TimeSpan CapsRecheck = TimeSpan.FromSeconds(3);

    /// <summary>How long a test video stays on screen.</summary>
    public static readonly TimeSpan TestVideoFor = TimeSpan.FromSeconds(5);

    private readonly ICameraControl _camera;
    private readonly GuestScreen _guestScreen;
    private readonly TimeProvider _time;
    private readonly ILogger _log;
    private readonly Func<Action, Task> _uiInvoke;
    private readonly GuestPhotos _photos;
    private readonly ITimer _pollTimer;
    private readonly ITimer _testPhotoTimer;
    private readonly ITimer _recheckTimer;
    private readonly EventHandler _onStatus;
    private readonly EventHandler _onGuestScreen;
    private int _visit;
    private bool _opening;
    private CameraCheckHost? _openingOver;
    private bool _abandoned;
    private bool _disposed;
    private IDisposable? _watch; // the live view's watch, while Camera Check is open
    private LiveViewSource? _liveView; // the live view source last seen

    // The camera's own state, read each poll while the view is zoomed.
    private CameraEvfState? _state;
    private bool _polling;
    private CameraEvfCaps? _shownCaps; // what ModeLine is about, so a re-read that says the same leaves it alone
    private bool _rechecking;
    private bool _ownsLiveView; // this visit started the live view, so it's this one's to stop

    // The spot is one move at a time: while one is on its way only the last place is kept and sent when it lands.
    private (int X, int Y)? _spotWaiting;
    private (int X, int Y)? _spotSent;
    private long _spotMovedAt;
    private bool _spotSending;

    private string? _testPhotoPath; // the file behind the photo on screen, kept so Full size can reload it

    /// <summary>True while Camera Check is layered over the screen.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsInSettings), nameof(ShowsInGuest),
        nameof(ShowsInDashboard))] private bool _isOpen;

    /// <summary>Which of the three hosts it's open over right now.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsInSettings), nameof(ShowsInGuest),
        nameof(ShowsInDashboard))] private CameraCheckHost _host;

    /// <summary>Why Camera Check couldn't open over the settings panel; otherwise empty.</summary>
    [ObservableProperty] private string? _refusedLine;

    /// <summary>The line on what about the camera's mode stops the zoom or needs the focus ring; otherwise empty.</summary>
    [ObservableProperty] private string? _modeLine;

    /// <summary>True while the selected camera is connected.</summary>
    [ObservableProperty] private bool _isConnected;

    /// <summary>True while the camera offers live view zoom: its AF mode is Live and it offers one.</summary>
    [ObservableProperty] private bool _canZoom;

    /// <summary>The fit and the zoom steps the camera itself offers. Empty until it offers a zoom at all.</summary>
    [ObservableProperty] private IReadOnlyList<CameraCheckZoomStep> _zoomSteps = Array.Empty<CameraCheckZoomStep>();

    /// <summary>The zoom in effect: 1 at fit, a step's own number while zoomed in.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsZoomed), nameof(ShowNavigator), nameof(ShowsGrid))]
    private int _zoom = 1;

    /// <summary>Where the zoomed spot is, in share of the shown image; null until it is known.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowNavigator))]
    private Rect? _navigatorRect;

    /// <summary>True while the operator has the grid on over the live view.</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ShowsGrid))] private bool _showGrid;

    /// <summary>The test photo at the view's width; null when none is on screen.</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ShowsTestPhoto))] private BitmapSource? _testPhoto;

    /// <summary>The test photo at full size, loaded only when Full size is asked for and kept with the photo.</summary>
    [ObservableProperty] private BitmapSource? _testPhotoFullSize;

    /// <summary>True while the view shows the test photo at full size.</summary>
    [ObservableProperty] private bool _testPhotoAtFullSize;

    /// <summary>The line while the test video is being filmed, so the dashboard says what is happening.</summary>
    public const string TestVideoPreparingLine = "Getting ready to film…";

    /// <summary>The line while the camera is filming.</summary>
    public const string TestVideoFilmingLine = "Filming…";

    /// <summary>The line when the camera didn't film the video at all, and none of the kinder reasons applies.</summary>
    public const string TestVideoFailedLine = "The camera didn't film the video";

    /// <summary>The line when the video filmed but couldn't be played here.</summary>
    public const string TestVideoNotPlayedLine = "Couldn't play the test video";

    /// <summary>How long the test video records.</summary>
    public const int TestVideoMs = 3000;

    private readonly GuestVideos _videos;
    private readonly CaptureStaging? _staging;
    private readonly ITimer _testVideoTimer;
    private CancellationTokenSource? _testVideoStop;
    private Task _testVideoRun = Task.CompletedTask; // the running test video, which Done waits on

    /// <summary>True while a test video is getting ready or filming.</summary>
    public bool TestVideoBusy => TestVideoStep is CameraCheckVideoStep.Preparing or CameraCheckVideoStep.Filming;

    /// <summary>Where the test video is in its run.</summary>
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(TakeTestVideoCommand))]
    [NotifyPropertyChangedFor(nameof(TestVideoBusy))] [NotifyCanExecuteChangedFor(nameof(TakeTestPhotoCommand))]
    private CameraCheckVideoStep _testVideoStep;

    /// <summary>True while the event films at all, so Camera Check may offer its test video.</summary>
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(TakeTestVideoCommand))]
    private bool _offersTestVideo;

    /// <summary>The film playing in place of the live view, or null while the live view is on air.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsTestVideo))]
    private string? _testVideo;

    /// <summary>What the test video is doing, the line the viewport shows until the film plays.</summary>
    [ObservableProperty] private string? _testVideoLine;

    /// <summary>True while Camera Check is showing its test video in place of the live view.</summary>
    public bool ShowsTestVideo => TestVideo is not null;

    /// <summary>The current run's filming-and-playing, for tests: <see cref="Task.CompletedTask"/> between runs.</summary>
    internal Task TestVideoRun => _testVideoRun;

    /// <summary>True while the event films video at all, a clip or slow-mo.</summary>
    internal static bool EventFilms(bool videoClips, IReadOnlyCollection<string> modes) =>
        videoClips || modes.Contains("video") || modes.Contains("slowmo");

    /// <summary>The line a failed test video shows: a gentler one for the three the operator can fix.</summary>
    internal static string TestVideoFailedLineOf(string? code) =>
        code switch
        {
            "noCard" => "Video needs a memory card in the camera",
            "cardFull" => "Card full",
            "notMovieMode" => "Turn the camera's dial to movie mode for videos",
            _ => TestVideoFailedLine,
        };

    /// <summary>The player couldn't show the test video: back to the live view, with a line that says so.</summary>
    internal void TestVideoNotPlayed(Exception ex)
    {
        // The path is read first so the log names the film that failed after EndTestVideo clears
        // it.
        var copy = TestVideo;
        if (copy is null) return;

        _log.LogWarning(ex, "Capture: Camera Check couldn't play its test video {Copy}", copy);
        EndTestVideo();
        TestVideoLine = TestVideoNotPlayedLine;
    }

    /// <param name="camera">What the camera does.</param>
    /// <param name="cameraSettings">The Camera tab's own viewmodel: its live view, its test shot, whether it's busy.</param>
    /// <param name="guestScreen">The guest screen: whether a guest session holds it.</param>
    /// <param name="time">The ticks behind the state poll, the test photo's five seconds and the retries.</param>
    /// <param name="log">Where bad reads and refusals are written.</param>
    /// <param name="staging">Where the test video's clip is staged, cleared once it is loaded; null where nothing is staged.</param>
    public CameraCheckViewModel(ICameraControl camera, CameraSettingsViewModel cameraSettings,
        GuestScreen guestScreen, TimeProvider time, ILogger<CameraCheckViewModel> log,
        CaptureStaging? staging = null)
        : this(camera, cameraSettings, guestScreen, time, log, BuildDispatcherInvoker(Dispatcher.CurrentDispatcher), staging)
    {
    }

    /// <summary>
    /// Runs what needs the UI thread through <paramref name="uiInvoke"/>, so the viewmodel runs the same on a test thread as
    /// it does on the UI one.
    /// </summary>
    internal CameraCheckViewModel(ICameraControl camera, CameraSettingsViewModel cameraSettings,
        GuestScreen guestScreen, TimeProvider time, ILogger log, Func<Action, Task> uiInvoke, CaptureStaging? staging = null)
    {
        _camera = camera;
        CameraSettings = cameraSettings;
        _guestScreen = guestScreen;
        _time = time;
        _log = log;
        _uiInvoke = uiInvoke;
        _photos = new GuestPhotos(log);
        _videos = new GuestVideos(log);
        _staging = staging;
        // The timers call back off the UI thread, so they go through the same invoker as the events do.
        _pollTimer = time.CreateTimer(_ => _ = _uiInvoke(Poll), state: null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        _testPhotoTimer = time.CreateTimer(_ => _ = _uiInvoke(EndTestPhoto), state: null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        _recheckTimer = time.CreateTimer(_ => _ = _uiInvoke(RecheckCaps), state: null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        _testVideoTimer = time.CreateTimer(_ => _ = _uiInvoke(EndTestVideo), state: null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        _onStatus = (_, _) => _ = _uiInvoke(OnStatus);
        _onGuestScreen = (_, _) => _ = _uiInvoke(OnGuestScreen);
        // The panel's own test photo command decides whether Camera Check's can run.
        CameraSettings.TakeTestPhotoCommand.CanExecuteChanged += (_, _) =>
        {
            TakeTestPhotoCommand.NotifyCanExecuteChanged();
            TakeTestVideoCommand.NotifyCanExecuteChanged();
        };
        // A guest session's end clears the refusal line.
        CameraSettings.PropertyChanged += (_, e) =>
        {
            // Only a session's end clears the line; its start leaves it as it was.
            if (e.PropertyName == nameof(CameraSettings.GuestSessionRunning) && !CameraSettings.GuestSessionRunning)
            {
                RefusedLine = null;
            }
        };
    }

    /// <summary>The Camera tab's own viewmodel, the sidebar's live view and test photo.</summary>
    public CameraSettingsViewModel CameraSettings { get; }

    /// <summary>True while it's open over the Camera tab.</summary>
    public bool ShowsInSettings => IsOpen && Host == CameraCheckHost.Settings;

    /// <summary>True while it's open over the guest screen.</summary>
    public bool ShowsInGuest => IsOpen && Host == CameraCheckHost.Guest;

    /// <summary>True while it's open over the dashboard.</summary>
    public bool ShowsInDashboard => IsOpen && Host == CameraCheckHost.Dashboard;

    /// <summary>True while the view shows a corner of what the camera took, not all of it.</summary>
    public bool IsZoomed => Zoom != 1;

    /// <summary>The navigator box shows while zoomed in, once the zoomed spot is known.</summary>
    public bool ShowNavigator => IsZoomed && NavigatorRect is not null;

    /// <summary>True while the grid is drawn, the operator's own and never while the view is zoomed in.</summary>
    public bool ShowsGrid => ShowGrid && !IsZoomed;

    /// <summary>True while a test photo is on the screen.</summary>
    public bool ShowsTestPhoto => TestPhoto is not null;

    // for the tests: a drag's moves wait only while one is on its way, so Done can see that
    internal bool SpotSending => _spotSending;

    /// <summary>Open it over a host, or move it there when it's already open.</summary>
    /// <returns>True when it's open now; false when it couldn't hold the guest screen or the host closed first.</returns>
    public async Task<bool> OpenAsync(CameraCheckHost host)
    {
        // A second open while one is still awaiting the hold is turned away rather than taking a
        // second hold.
        if (_disposed || _opening) return false;

        // Already open: only the host moves, and the hold and live view stay as they are.
        if (IsOpen)
        {
            Host = host;
            return true;
        }

        _opening = true;
        _openingOver = host;
        _abandoned = false;
        RefusedLine = null;

        try
        {
            // A preview still on the guest screen comes down first.
            if (_guestScreen.Preview is not null) await _guestScreen.StopPreviewAsync();
            if (!await _guestScreen.HoldAsync())
            {
                _log.LogInformation("Capture: Camera Check didn't open, a guest is in a session");
                RefusedLine = host == CameraCheckHost.Settings ? SessionLine : null;
                return false;
            }
        }
        catch (Exception ex)
        {
            // The hold failed: Camera Check doesn't open.
            _log.LogError(ex, "Capture: Camera Check couldn't hold the guest screen");
            return false;
        }
        finally { _opening = false; }

        // HostClosedAsync may have set _abandoned while the hold was awaited; the hold was still
        // taken, so it has to be given back.
        if (_abandoned || _disposed)
        {
            // The host closed while the hold was awaited: let the hold go again.
            _log.LogInformation("Capture: Camera Check's {Host} closed before it opened", host);
            await ReleaseHoldAsync();
            return false;
        }

        // Each open bumps _visit, so any async work from an earlier visit sees a different number
        // and drops its result.
        var visit = ++_visit;
        Host = host;
        Zoom = 1;
        CanZoom = false;
        ZoomSteps = Array.Empty<CameraCheckZoomStep>();
        ModeLine = null;
        _shownCaps = null;
        ShowGrid = false;
        CameraSettings.ForgetTestPhoto();
        IsOpen = true;
        _log.LogInformation("Capture: Camera Check opens over {Host}", host);

        // The live view is watched for as long as Camera Check is open.
        _watch = CameraSettings.LiveView.Watch();
        // Not awaited; its result is left to run on its own.
        CameraSettings.EnterForCameraCheckAsync();
        WantLiveView();
        _guestScreen.Changed += _onGuestScreen;
        // A session's end may already have let go of the hold: take it again while Camera Check is open.
        KeepHeld();
        _camera.StatusChanged += _onStatus;

        var status = _camera.Status;
        _liveView = status.LiveView;
        IsConnected = status.State == CameraState.Ready;

        _pollTimer.Change(StatePoll, StatePoll);
        _recheckTimer.Change(CapsRecheck, CapsRecheck);

        // atOpen makes the first read put the zoom back even at Fit, and a camera that answers
        // notReady is left with no zoom.
        await ReadCapsAsync(visit, atOpen: true);
        return true;
    }

    /// <summary>The open host went away: done if this is it, otherwise left over the host that was chosen.</summary>
    public Task HostClosedAsync(CameraCheckHost host)
    {
        if (_opening && _openingOver == host)
        {
            // The open is still awaiting the hold, so nothing is set up yet; OpenAsync sees the
            // flag and lets the hold go.
            _abandoned = true; // OpenAsync didn't return yet; it unwinds when the hold comes back
            return Task.CompletedTask;
        }

        // Another host closing leaves Camera Check where it is.
        return IsOpen && Host == host ? DoneAsync() : Task.CompletedTask;
    }

    /// <summary>
    /// The operator clicked a point on the live view: the zoomed spot is centred there, the point given in share of the
    /// view's width and height (0..1, clamped).
    /// </summary>
    public void MoveSpotTo(double x, double y)
    {
        if (!IsOpen || !IsZoomed || ZoomedState() is not { } state) return;

        // What the operator sees is the image turned for the mount; the camera counts its own axes.
        var hit = ToCamera(new Point(Math.Clamp(x, 0d, 1d), Math.Clamp(y, 0d, 1d)), Turn);
        // The click is taken as the spot's centre, so half the rect is taken off before it is
        // clamped into the space.
        MoveSpot(
            state,
            hit.X * state.CoordinateWidth - state.RectWidth / 2d,
            hit.Y * state.CoordinateHeight - state.RectHeight / 2d);
    }

    /// <summary>
    /// A drag: the spot moves by this much of the view's width and height, from where it was last sent while that is
    /// still settling, or from where the camera says it is.
    /// </summary>
    public void MoveSpotBy(double dx, double dy)
    {
        if (!IsOpen || !IsZoomed || ZoomedState() is not { } state) return;

        // A drag works in what the operator sees, so the share is turned the way the image is.
        var share = ToCamera(new Point(dx, dy), Turn) - ToCamera(new Point(0d, 0d), Turn);
        // A drag starts from the last place sent for up to SpotSettles after it was sent or
        // landed, because the camera's own report lags the move and would drag the spot back to
        // where it was.
        var (x0, y0) = _spotSent is { } sent && _time.GetElapsedTime(_spotMovedAt) < SpotSettles
            ? sent
            : (state.RectX, state.RectY);
        // The share is subtracted and scaled by the rect's size, not the coordinate space, so the
        // spot moves against the drag. Example: with a 200-wide rect, a drag of 0.1 of the view
        // moves the spot 20 camera units the other way.
        MoveSpot(state, x0 - share.X * state.RectWidth, y0 - share.Y * state.RectHeight);
    }

    /// <summary>Stops the timers and the watch, the live view Camera Check started and the hold it took.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _guestScreen.Changed -= _onGuestScreen;
        _camera.StatusChanged -= _onStatus;
        _watch?.Dispose();
        _watch = null;
        // Camera Check's own live view stops with it, unless the guest screen is open.
        if (_ownsLiveView && !_guestScreen.IsOpen)
        {
            _ownsLiveView = false;
            _camera.StopLiveView();
        }
        _pollTimer.Dispose();
        _testPhotoTimer.Dispose();
        _recheckTimer.Dispose();
        DisposeTestVideo();
        // Still open: the hold it took goes with it.
        if (IsOpen) _ = _guestScreen.ReleaseHoldAsync();
    }

    [RelayCommand]
    private async Task SetZoomAsync(int step)
    {
        // Zoom is refused while a test video runs, since the camera takes one job at a time.
        if (!IsOpen || !CanZoom || step == Zoom || TestVideoBusy) return; // one camera, and the other job holds it
        if (!ZoomSteps.Any(each => each.Step == step)) return; // one this camera doesn't offer has no zoom behind it

        var visit = _visit;
        try
        {
            await _camera.SetEvfZoomAsync(step);
            // The zoom is only taken on if no Done or reopen happened while the camera was
            // answering.
            if (visit == _visit) Zoom = step;
        }
        catch (CameraCommandException ex)
        {
            Refused(visit, ex, $"zoom {step}");
        }
    }

    private bool CanTakeTestPhoto() =>
        !IsZoomed && !TestVideoBusy && CameraSettings.TakeTestPhotoCommand.CanExecute(null);

    [RelayCommand(CanExecute = nameof(CanTakeTestPhoto))]
    private async Task TakeTestPhotoAsync()
    {
        // A photo brings the live view back, from wherever a film left it: the two never show at once.
        EndTestVideo();
        var visit = _visit;
        var before = CameraSettings.TestPhotoPath;
        await CameraSettings.TakeTestPhotoCommand.ExecuteAsync(null);
        // What the camera allows may have changed with the shot.
        if (visit == _visit) RecheckCaps();

        // An unchanged path means the panel's shot brought no new photo, so the old one isn't
        // shown again.
        if (visit != _visit || !IsOpen || CameraSettings.TestPhotoPath is not { } path || path == before) return;

        // The photo shows fit, at Camera Check's own width, for five seconds.
        _photos.KeepOnly(Array.Empty<string>());
        if (await _photos.Load(path, TestPhotoWidth, CaptureLook.Color) is not { } image) return;
        // The load is awaited, so Done or a new visit may have come in meanwhile.
        if (visit != _visit || !IsOpen) return;

        _testPhotoPath = path;
        TestPhotoFullSize = null;
        TestPhotoAtFullSize = false;
        TestPhoto = image;
        _testPhotoTimer.Change(TestPhotoFor, Timeout.InfiniteTimeSpan);
    }

    /// <summary>Back to the test photo shown fit, for another five seconds.</summary>
    [RelayCommand]
    private void TestPhotoFit()
    {
        if (TestPhoto is null) return;
        TestPhotoAtFullSize = false;
        _testPhotoTimer.Change(TestPhotoFor, Timeout.InfiniteTimeSpan);
    }

    /// <summary>Shows the test photo at full size, loading it so once per photo.</summary>
    [RelayCommand]
    private async Task TestPhotoFullSizeAsync()
    {
        if (TestPhoto is null || _testPhotoPath is not { } path) return;

        TestPhotoAtFullSize = true;
        // Full size restarts the five seconds too, so looking closely doesn't end it under the
        // operator.
        _testPhotoTimer.Change(TestPhotoFor, Timeout.InfiniteTimeSpan);

        // The path is checked after the load, so a full-size image from an earlier photo isn't
        // hung on a newer one.
        if (TestPhotoFullSize is null && await _photos.Load(path, FullSizeCap, CaptureLook.Color) is { } image &&
            path == _testPhotoPath) TestPhotoFullSize = image;
    }

    [RelayCommand]
    private async Task DoneAsync()
    {
        // Nothing to do once it's closed.
        if (!IsOpen || _disposed) return;

        // A test video still on its way is stopped and waited for first: the camera answers one call at a time.
        await StopTestVideoAsync();
        // Waiting on the video gives HostClosedAsync or another Done time to close it first.
        if (!IsOpen || _disposed) return; // the host let go while the film was winding up

        // Bumping _visit before the awaits below cuts off any poll, spot send or caps read still
        // on its way.
        var visit = ++_visit;
        IsOpen = false;
        // Live view is stopped below only if this visit started it.
        var ownedLiveView = _ownsLiveView;
        _ownsLiveView = false;
        _guestScreen.Changed -= _onGuestScreen;
        _pollTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        _recheckTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        _camera.StatusChanged -= _onStatus;
        _watch?.Dispose();
        _watch = null;
        EndTestPhoto();
        EndTestVideo();
        CameraSettings.LeaveForCameraCheckAsync();

        Zoom = 1;
        _state = null;
        _spotWaiting = null;
        _spotSent = null;
        _log.LogInformation("Capture: Camera Check is done");

        // Live view is put back to Fit whatever was shown.
        try
        {
            await _camera.SetEvfZoomAsync(1);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Capture: Camera Check couldn't put the zoom back to Fit");
        }
        // Live view is stopped only if a reopen during the zoom reset didn't start a newer visit
        // that now uses it.
        if (ownedLiveView && visit == _visit && !_guestScreen.IsOpen) _camera.StopLiveView();

        // A reopen during the awaits took the hold again, so releasing it here would pull it from
        // under that visit.
        if (visit != _visit) return; // the host reopened Camera Check while it was going: theirs now
        await ReleaseHoldAsync();
    }

    private async Task ReleaseHoldAsync()
    {
        try
        {
            await _guestScreen.ReleaseHoldAsync();
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Capture: Camera Check couldn't end the guest screen's hold");
        }
    }

    /// <summary>The guest screen changed: hold it again if a session's release let it go while this is still open.</summary>
    private void KeepHeld()
    {
        // Not awaited; HoldAgainAsync closes Camera Check itself when the hold can't be taken
        // again.
        if (IsOpen && !_guestScreen.IsHeld) _ = HoldAgainAsync(_visit);
    }

    private async Task HoldAgainAsync(int visit)
    {
        _log.LogInformation("Capture: the guest screen was let go under Camera Check; holding it again");
        var held = false;
        try
        {
            held = await _guestScreen.HoldAsync();
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Capture: Camera Check couldn't hold the guest screen again");
        }
        // A hold that fails for an older visit is left alone, so it can't close a newer open.
        if (!held && visit == _visit)
        {
            // Not again (another view holds it since): Camera Check ends rather than sit over a screen that isn't its own.
            _log.LogInformation("Capture: the guest screen wouldn't be held again; Camera Check is done");
            await DoneAsync();
        }
    }

    /// <summary>Reads what the camera allows, and puts the zoom back when the read is good.</summary>
    /// <param name="atOpen">True the one time the view came up: a camera not ready then has no zoom to offer.</param>
    private async Task ReadCapsAsync(int visit, bool atOpen)
    {
        try
        {
            var caps = await _camera.GetEvfCapsAsync();
            if (visit != _visit) return;

            ShowCaps(caps, zoomToo: true);
            // With no zoom on offer, the view drops to Fit rather than keep a step the camera no
            // longer has.
            if (!CanZoom)
            {
                Zoom = 1; // no zoom without steps to zoom in
                return;
            }

            // The camera's own zoom may have been reset, so the one in effect is set again.
            if (atOpen || IsZoomed) await PutZoomBackAsync(visit);
        }
        catch (CameraCommandException ex)
        {
            _log.LogInformation("Capture: Camera Check couldn't read what the camera allows ({Code}: {Message})", ex.Code, ex.Message);

            if (atOpen && visit == _visit && ex.Code == "notReady") CanZoom = false;
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Capture: Camera Check couldn't read what the camera allows");
        }
    }

    /// <summary>Sets the zoom in effect on the camera again; a refusal goes back to Fit.</summary>
    private async Task PutZoomBackAsync(int visit)
    {
        var zoom = Zoom;
        try
        {
            await _camera.SetEvfZoomAsync(zoom);
        }
        catch (CameraCommandException ex)
        {
            Refused(visit, ex, $"zoom {zoom}");
            if (visit == _visit) Zoom = 1;
        }
    }

    /// <summary>The camera's status changed: follow the connection, and a live view that started again.</summary>
    private void OnStatus()
    {
        if (!IsOpen) return;

        var status = _camera.Status;
        IsConnected = status.State == CameraState.Ready;

        // A new live view source means live view started again, and its zoom with it.
        var liveView = status.LiveView;
        // A null source isn't a restart; only a new source object counts, and the one seen is kept
        // for next time.
        var restarted = liveView is not null && liveView != _liveView;
        _liveView = liveView;
        if (restarted)
        {
            _log.LogInformation("Capture: live view started again under Camera Check; the zoom goes back on");
            _ = ReadCapsAfterStartAsync(_visit);
        }

        // Live view is started if no one has it, and the test video follows what the camera can do.
        WantLiveView();
        FollowVideo();
    }

    /// <summary>
    /// After live view starts again the camera may not be ready to say what it allows: the read is tried again a second
    /// apart, a few times, until it offers a zoom.
    /// </summary>
    private async Task ReadCapsAfterStartAsync(int visit)
    {
        for (var tries = 1; ; tries++)
        {
            await ReadCapsAsync(visit, atOpen: false);
            // Retries stop once zoom is on offer, after CapsTries reads, or when the visit, open
            // state or connection goes.
            if (CanZoom || tries >= CapsTries || visit != _visit || !IsOpen || !IsConnected) return;
            await Task.Delay(CapsRetry, _time);
            if (visit != _visit || !IsOpen) return;
        }
    }

    private void ShowCaps(CameraEvfCaps caps, bool zoomToo)
    {
        // A camera that doesn't report its AF mode is read as Live.
        var liveAf = caps.AfMode is null or LiveAfMode;
        if (zoomToo)
        {
            var steps = OfferedZoomSteps(caps.ZoomSteps);
            // Zoom needs at least two steps, Fit and one above it, and live view's AF mode set to
            // Live.
            CanZoom = liveAf && steps.Count > 1;
            ZoomSteps = CanZoom
                ? new System.Collections.ObjectModel.ReadOnlyCollection<CameraCheckZoomStep>(
                    steps.Select(step => new CameraCheckZoomStep(step, ZoomLabel(step), step == Zoom)).ToList())
                : Array.Empty<CameraCheckZoomStep>();
            _shownCaps = caps;
        }

        // The mode line: Live mode first, then a lens on manual focus.
        ModeLine = !liveAf ? LiveModeLine : caps.ManualFocus ? ManualFocusLine : null;
    }

    /// <summary>
    /// Looks at what the camera allows again, since it's watched for as long as the view is up: a shot or a film can
    /// change it, and nothing else would be told about either.
    /// </summary>
    private void RecheckCaps()
    {
        // A read is skipped while zoomed, shooting or filming, when the camera is busy with them,
        // and while one read is already on its way.
        if (IsOpen && IsConnected && !IsZoomed && !CameraSettings.IsShooting && !TestVideoBusy && !_rechecking) _ = RecheckCapsAsync(_visit);
    }

    private async Task RecheckCapsAsync(int visit)
    {
        _rechecking = true;
        try
        {
            var caps = await _camera.GetEvfCapsAsync();
            // A read the same as what's shown changes nothing.
            if (visit != _visit || SameCaps(caps, _shownCaps)) return;

            // While zoomed only the mode line follows, so the steps in use don't change under the
            // operator.
            ShowCaps(caps, zoomToo: !IsZoomed);
            _log.LogInformation("Capture: what the camera allows changed under Camera Check: zoom {Zoom}; {Line}",
                CanZoom ? "on" : "off", ModeLine ?? "no line");
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Capture: Camera Check couldn't read again what the camera allows");
        }
        finally
        {
            _rechecking = false;
        }
    }

    /// <summary>Starts live view for Camera Check when the guest screen isn't open and no live view is running.</summary>
    private void WantLiveView()
    {
        if (IsOpen && !_guestScreen.IsOpen && _camera.Status.LiveView is null)
        {
            _log.LogInformation("Capture: Camera Check starts live view: the guest screen isn't open");
            _ownsLiveView = true;
            _camera.StartLiveView();
        }
    }

    private void Poll()
    {
        // The state is only read while zoomed, and one read at a time; a tick while one is on its
        // way is skipped.
        if (IsOpen && IsConnected && IsZoomed && !_polling) _ = PollAsync(_visit);
    }

    private async Task PollAsync(int visit)
    {
        _polling = true;
        try
        {
            var state = await _camera.GetEvfStateAsync();
            if (visit == _visit) Show(state);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Capture: Camera Check couldn't read live view's zoom");
        }
        finally
        {
            _polling = false;
        }
    }

    private void Show(CameraEvfState state)
    {
        _state = state;
        // A report for a different zoom than the one in effect is a step that hasn't caught up;
        // drawing it would show the wrong window.
        if (!IsZoomed || !HasRect(state) || state.Zoom != Zoom) return;

        // A move the camera hasn't confirmed yet keeps the box where it was sent.
        if (_spotSent is null || _time.GetElapsedTime(_spotMovedAt) >= SpotSettles)
        {
            NavigatorRect = Shown(state, state.RectX, state.RectY);
        }
    }

    /// <summary>What the view is zoomed on right now, and what a move goes against: null while zoomed out, or before the camera has said where it is.</summary>
    private CameraEvfState? ZoomedState() => _state is { } state && HasRect(state) && state.Zoom == Zoom ? state : null;

    /// <summary>Where a move lands: shows it right away, remembers it so the camera's own report doesn't undo it, and sends it.</summary>
    private void MoveSpot(CameraEvfState state, double x, double y)
    {
        var (sendX, sendY) = Clamped(state, x, y);
        _spotSent = (sendX, sendY);
        _spotMovedAt = _time.GetTimestamp();
        // The box is drawn where it was sent, so it doesn't wait on the camera's own report back to move.
        NavigatorRect = Shown(state, sendX, sendY);
        _spotWaiting = (sendX, sendY);
        // Only one sender runs at a time; a move made while one is busy is picked up by its loop.
        if (!_spotSending) _ = SendSpotsAsync(_visit);
    }

    /// <summary>
    /// Sends the spot wherever it has been since the last send till nothing more has come since: only the last place is kept, and a
    /// drag piles up while each one is on its way, so the spot follows the pointer, an exchange behind.
    /// </summary>
    private async Task SendSpotsAsync(int visit)
    {
        _spotSending = true;
        try
        {
            // The loop runs until no newer place is waiting; moves that come in while a send is
            // awaited only overwrite _spotWaiting, so a fast drag sends at most one place per
            // exchange.
            while (visit == _visit && _spotWaiting is { } place)
            {
                _spotWaiting = null;
                try
                {
                    await _camera.SetEvfZoomPositionAsync(place.X, place.Y);
                    // The settle time runs again from when the camera answered, so a slow exchange
                    // doesn't leave the box snapping back to a stale report.
                    _spotMovedAt = _time.GetTimestamp();
                }
                catch (CameraCommandException ex)
                {
                    // One move lost is no reason to abandon the ones after it.
                    _log.LogWarning("Capture: the camera didn't move the zoomed spot ({Code}: {Message})", ex.Code, ex.Message);
                }
            }
        }
        finally
        {
            _spotSending = false;
        }
    }

    private void Refused(int visit, CameraCommandException ex, string what)
    {
        _log.LogWarning("Capture: the camera didn't take Camera Check's {What} ({Code}: {Message})", what, ex.Code, ex.Message);
        // Transient codes only log; any other refusal is taken as the camera not being in Live
        // mode and says so.
        if (visit == _visit && ex.Code is not ("notReady" or "workerLost" or "timeout")) ModeLine = LiveModeLine;
    }

    private void EndTestPhoto()
    {
        _testPhotoTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        _testPhotoPath = null;
        TestPhoto = null;
        TestPhotoFullSize = null;
        TestPhotoAtFullSize = false;
        _photos.KeepOnly(Array.Empty<string>());
    }

    private bool CanTakeTestVideo() =>
        OffersTestVideo && !IsZoomed && !TestVideoBusy && CameraSettings.CanChange && !CameraSettings.IsShooting;

    [RelayCommand(CanExecute = nameof(CanTakeTestVideo))]
    private async Task TakeTestVideoAsync()
    {
        // The camera's identity is caught here, so the run films on the camera that was ready when
        // it started.
        if (_camera.Status is not { State: CameraState.Ready, Camera: { } camera }) return;

        EndTestPhoto();
        EndTestVideo();
        TestVideoLine = null;
        using var stop = new CancellationTokenSource();
        _testVideoStop = stop;
        _testVideoRun = FilmTestVideoAsync(camera, stop.Token);
        try
        {
            // The CancellationTokenSource is disposed when this method returns, so _testVideoStop
            // is cleared first in finally.
            await _testVideoRun;
        }
        finally
        {
            _testVideoStop = null;
        }
    }

    /// <summary>Films the short test video, puts the camera back for photos, and plays the clip in place of the live view.</summary>
    private async Task FilmTestVideoAsync(CameraIdentity camera, CancellationToken ct)
    {
        TestVideoStep = CameraCheckVideoStep.Preparing;
        TestVideoLine = TestVideoPreparingLine;
        string? failed = null;
        string? staged = null;
        try
        {
            await CameraSettings.FilmingStartsAsync();
            var values = await CameraSettings.MovieValuesAsync(camera.Model);
            // Done may have stopped it while the settings were read, before the camera is asked to
            // film.
            ct.ThrowIfCancellationRequested();
            var prepared = await _camera.PrepareMovieAsync("test", "video", values, ct);
            if (!prepared.Succeeded)
            {
                failed = TestVideoFailedLineOf(prepared.Code);
                _log.LogWarning("Capture: Camera Check's test video couldn't get the camera ready to film ({Code})", prepared.Code);
            }
            else
            {
                await ReadMovieSettingsAsync(camera, ct);
                TestVideoStep = CameraCheckVideoStep.Filming;
                TestVideoLine = TestVideoFilmingLine;
                var clip = await _camera.RecordAsync("test", TestVideoMs, ct);
                staged = clip.StagingPath;
                if (staged is null)
                {
                    failed = TestVideoFailedLineOf(clip.Code);
                    _log.LogWarning("Capture: Camera Check's test video failed ({Code})", clip.Code);
                }
                else
                {
                    _log.LogInformation("Capture: Camera Check's test video {Path}, {Bytes} bytes in {Ms} ms",
                        staged, clip.Bytes, clip.RecordedMs);
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            _log.LogInformation("Capture: Camera Check's test video stopped at Done");
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Capture: Camera Check's test video failed");
            failed = TestVideoFailedLine;
        }
        finally
        {
            // The camera is always put back for photos, even after a failure or a stop, with a
            // token that can't cancel.
            await EndMovieAsync();
            CameraSettings.FilmingEnds();
        }

        // A stopped run doesn't play the clip, but the staging is still cleared.
        var played = staged is not null && !ct.IsCancellationRequested ? await _videos.Load(staged) : null;
        _staging?.ClearSession("test");
        TestVideoStep = CameraCheckVideoStep.None;
        TestVideoLine = null;
        // A stop or a close ends quietly, with no failure line left behind.
        if (ct.IsCancellationRequested || !IsOpen) return;

        if (played is null)
        {
            // Without a failure code, a clip that filmed but wouldn't load gets the not-played
            // line.
            TestVideoLine = failed ?? TestVideoNotPlayedLine;
            return;
        }

        TestVideo = played;
        TestVideoStep = CameraCheckVideoStep.Playing;
        _testVideoTimer.Change(TestVideoFor, Timeout.InfiniteTimeSpan);
    }

    private async Task ReadMovieSettingsAsync(CameraIdentity camera, CancellationToken ct)
    {
        try
        {
            var properties = await _camera.GetPropertiesAsync(ct);
            CameraSettings.ShowMovieSettings(camera, properties);
        }
        catch (CameraCommandException ex)
        {
            _log.LogWarning("Capture: Camera Check couldn't read the camera's movie settings ({Code}: {Message})", ex.Code, ex.Message);
        }
    }

    private async Task EndMovieAsync()
    {
        try
        {
            await _camera.EndMovieAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Capture: Camera Check couldn't put the camera back for photos after its test video");
        }
    }

    private Task StopTestVideoAsync()
    {
        // Between runs there is nothing to stop; a finished run's token may already be disposed.
        if (_testVideoRun.IsCompleted) return Task.CompletedTask;

        _testVideoStop?.Cancel();
        return _testVideoRun;
    }

    private void EndTestVideo()
    {
        _testVideoTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        TestVideo = null;
        // Only Playing is reset here; Preparing and Filming belong to the run, which sets them
        // back itself.
        if (TestVideoStep == CameraCheckVideoStep.Playing) TestVideoStep = CameraCheckVideoStep.None;
        _videos.KeepOnly(Array.Empty<string>());
    }

    /// <summary>The test video is offered while open, on a ready camera that films, for an event that films.</summary>
    private void FollowVideo()
    {
        OffersTestVideo = IsOpen
                          && _camera.Status is { State: CameraState.Ready, Camera.Capabilities.Movie: true }
                          && EventFilms(_guestScreen.VideoClips, _guestScreen.Modes);
    }

    private void OnGuestScreen()
    {
        KeepHeld();
        FollowVideo();
    }

    private void DisposeTestVideo()
    {
        _testVideoStop?.Cancel();
        _testVideoTimer.Dispose();
        _videos.Dispose();
    }

    partial void OnIsOpenChanged(bool value) => FollowVideo();

    partial void OnZoomChanged(int value)
    {
        // The list is rebuilt so the current step's flag follows the zoom in effect.
        ZoomSteps = new System.Collections.ObjectModel.ReadOnlyCollection<CameraCheckZoomStep>(
            ZoomSteps.Select(step => step with { IsCurrent = step.Step == value }).ToList());
        TakeTestPhotoCommand.NotifyCanExecuteChanged();
        TakeTestVideoCommand.NotifyCanExecuteChanged();
        // A zoom change makes the old window and any pending or settling move meaningless, so the
        // box waits for the next report.
        NavigatorRect = null;
        _spotWaiting = null;
        _spotSent = null;
    }

    /// <summary>The camera's mount turn, which is what the operator's screen is.</summary>
    private int Turn => Models.CameraMounts.TurnOf(CameraSettings.Mount);

    /// <summary>The zoomed spot as a window: what the navigator and the spot draw, in the image the operator sees.</summary>
    private Rect Shown(CameraEvfState state, int x, int y)
    {
        var coordinateWidth = (double)state.CoordinateWidth;
        var coordinateHeight = (double)state.CoordinateHeight;
        var turn = Turn;
        // The corners go through FromCamera one by one, so on a 90 or 270 turn the two corners
        // swap axes; Rect(Point, Point) takes any two opposite corners, so the box still comes out
        // right. Example at 90 with a 1000×600 coordinate space and a 200×120 rect at (100, 60):
        // the corners (0.1, 0.1) and (0.3, 0.3) become (0.9, 0.1) and (0.7, 0.3), a box from x 0.7
        // to 0.9 and y 0.1 to 0.3.
        return new Rect(
            FromCamera(new Point(x / coordinateWidth, y / coordinateHeight), turn),
            FromCamera(new Point((x + state.RectWidth) / coordinateWidth, (y + state.RectHeight) / coordinateHeight), turn));
    }

    private static bool SameCaps(CameraEvfCaps caps, CameraEvfCaps? shown) =>
        shown is not null && caps.AfMode == shown.AfMode && caps.ManualFocus == shown.ManualFocus
                          && caps.ZoomSteps.SequenceEqual(shown.ZoomSteps);

    private static bool HasRect(CameraEvfState? state) =>
        state is { CoordinateWidth: > 0, CoordinateHeight: > 0, RectWidth: > 0, RectHeight: > 0 };

    private static (int X, int Y) Clamped(CameraEvfState state, double x, double y) => (
        (int)Math.Round(Math.Clamp(x, 0d, Math.Max(0, state.CoordinateWidth - state.RectWidth))),
        (int)Math.Round(Math.Clamp(y, 0d, Math.Max(0, state.CoordinateHeight - state.RectHeight))));

    /// <summary>
    /// A point on the operator's screen, turned for the mount, as a point on the camera's live view, so a spot chosen on
    /// the screen lands where it is there.
    /// </summary>
    internal static Point ToCamera(Point shown, int turn) =>
        turn switch
        {
            90 => new(shown.Y, 1 - shown.X),
            180 => new(1 - shown.X, 1 - shown.Y),
            270 => new(1 - shown.Y, shown.X),
            _ => shown,
        };

    /// <summary>The inverse of <see cref="ToCamera"/>.</summary>
    internal static Point FromCamera(Point camera, int turn) =>
        turn switch
        {
            90 => new(1 - camera.Y, camera.X),
            180 => new(1 - camera.X, 1 - camera.Y),
            270 => new(camera.Y, 1 - camera.X),
            _ => camera,
        };

    private static string ZoomLabel(int step) => step == 1 ? "Fit" : $"{step}×";

    /// <summary>The steps worth showing: Fit and the camera's smallest zoom above it.</summary>
    internal static IReadOnlyList<int> OfferedZoomSteps(IReadOnlyList<int> steps)
    {
        // Cast to int? so that FirstOrDefault gives null, not 0, when the camera offers no step
        // above 1, and then only Fit is kept.
        var first = steps.Where(step => step > 1).Order().Cast<int?>().FirstOrDefault();
        // Only Fit and the smallest zoom survive, in the camera's own order. Example: [1, 5, 10]
        // gives [1, 5]. A camera offering only [1] leaves one step, which ShowCaps takes as no
        // zoom.
        return steps.Where(step => step == 1 || step == first).ToList();
    }

    private static Func<Action, Task> BuildDispatcherInvoker(Dispatcher dispatcher) => action =>
    {
        // Already on the UI thread the action runs now, so callers see its effects before the call
        // returns.
        if (dispatcher.CheckAccess())
        {
            action();
            return Task.CompletedTask;
        }

        return dispatcher.InvokeAsync(action).Task;
    };
}
