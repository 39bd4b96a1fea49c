using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services;
using SysaVan.Booth.Services.Capture;
using SysaVan.Booth.Services.Capture.Flow;
using SysaVan.Booth.Services.Capture.Session;
using SysaVan.Booth.Services.Compositing;
using SysaVan.Booth.Services.EventSession;
using SysaVan.Booth.Services.Imaging;
using SysaVan.Booth.Services.Sync;
using SysaVan.CameraWorker.Ipc;

namespace SysaVan.Booth.ViewModels.Capture;

/// <summary>
/// The Camera settings tab: the connected camera's settings, its saved profile, the movie
/// settings and a test photo.
/// </summary>
public sealed partial class CameraSettingsViewModel : ObservableObject, IDisposable
{
    public const string LookingLine = "Looking for the camera…";
    public const string ShareEventLine = "The camera stays off during a Share event";
    public const string RefusedLine = "The camera didn't take that";
    public const string ReadFailedLine = "Couldn't read the camera's settings";
    public const string SaveFailedLine = "Couldn't save the change. Try again.";
    public const string LeadInvalidLine = "Enter a whole number from 0 to 500.";
    public const string TestFailedLine = "The camera didn't take the photo";
    public const string CardLine = "Camera won't shoot: turn on Release shutter without card";
    public const string MovieSettingsLine = "Shown after a test video";

    /// <summary>The id the camera session is told when no event is running.</summary>
    public const string TestSessionId = "test";

    /// <summary>How long after a change the tab re-reads: one the camera takes is applied by then.</summary>
    public static readonly TimeSpan ReadAgain = TimeSpan.FromSeconds(2);

    private static readonly (string Name, string Label)[] _labels =
    [
        ("aeMode", "Shooting mode"),
        ("aperture", "Aperture"),
        ("shutterSpeed", "Shutter speed"),
        ("iso", "ISO"),
        ("whiteBalance", "White balance"),
        ("colorTemperature", "Color temperature"),
        ("exposureCompensation", "Exposure compensation"),
        ("imageQuality", "Image quality"),
    ];

    private static readonly string[] _movieNames = ["aperture", "shutterSpeed", "iso"];
    private static readonly IReadOnlyDictionary<string, string> _noValues =
        new Dictionary<string, string>(StringComparer.Ordinal);

    private readonly ICameraControl _camera;
    private readonly ISettingsStore _store;
    private readonly IEventSessionService _session;
    private readonly IEffectiveEventType _eventType;
    private readonly ISyncManifestStore _manifests;
    private readonly FlowRunner _runner;
    private readonly TimeProvider _time;
    private readonly ILogger _log;
    private readonly Func<Action, Task> _uiInvoke;
    private readonly GuestPhotos _photos;
    private readonly LiveViewProfiles? _profiles;

    // Kept so the handlers can be taken off again.
    private readonly EventHandler _onStatus;
    private readonly EventHandler<FlowChangedEventArgs> _onFlow;

    // Whether the main window shows this tab.
    private bool _onScreen;
    // Whether a Cameras card's check shows it.
    private bool _forCameraCheck;
    // Whether the settings are showing — only between one entry and the matching leave.
    private bool _entered;
    // The entry being waited for, so a leave before it is done cancels it.
    private int _visit;
    // Whether this tab started the camera, so it stops it when it leaves.
    private bool _started;
    // Whether a Capture event has the camera, so changes wait between guests.
    private bool _inUse;
    // The camera the controls show; an answer for another camera is dropped.
    private CameraIdentity? _shown;
    // The newest read, so one that has been put off a moment cannot overwrite a fresher answer.
    private int _reads;
    // A read put off because a guest's session has the camera, owed as soon as it is free.
    private bool _readOwed;
    // Numbers the test photos.
    private int _testShots;
    // The last test photo failed because the camera has no card.
    private bool _noCardAnswer;
    // Filling the controls from the profile is not a change to save.
    private bool _showingProfile;
    // The readings behind the movie controls, kept so a pick can be shown.
    private readonly Dictionary<string, CameraProperty> _movieReadings = new(StringComparer.Ordinal);

    // Each change goes out and comes back before the next: a double-click can't send the old
    // value last and leave the camera on the wrong one. Saves chain the same way, so two saves
    // can't read the same profile and lose one another.
    private Task _sending = Task.CompletedTask;
    private Task _saving = Task.CompletedTask;

    [ObservableProperty]
    public partial string TopLine { get; set; } = LookingLine;

    [ObservableProperty]
    public partial string? InUseLine { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanChange))]
    [NotifyCanExecuteChangedFor(nameof(TakeTestPhotoCommand))]
    public partial bool IsConnected { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanChange))]
    [NotifyPropertyChangedFor(nameof(CanOpenCameraCheck))]
    [NotifyCanExecuteChangedFor(nameof(TakeTestPhotoCommand))]
    public partial bool GuestSessionRunning { get; set; }

    // A Share event is running: the camera stays off.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanOpenCameraCheck))]
    public partial bool IsOffForShare { get; set; }

    [ObservableProperty]
    public partial string? SettingsLine { get; set; }

    /// <summary>
    /// The shutter lead the text box holds. Every keystroke saves nothing until it is a whole
    /// number — so typing 400 passes through 4 and 40, neither of which is to be refused.
    /// </summary>
    [ObservableProperty]
    public partial string ShutterLeadText { get; set; } = "0";

    [ObservableProperty]
    public partial bool IsLeadInvalid { get; set; }

    [ObservableProperty]
    public partial bool FocusBeforeShot { get; set; } = true;

    [ObservableProperty]
    public partial bool BrightenLiveView { get; set; }

    [ObservableProperty]
    public partial string Mount { get; set; } = "landscape";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(TakeTestPhotoCommand))]
    public partial bool IsShooting { get; set; }

    [ObservableProperty]
    public partial BitmapSource? TestPhoto { get; set; }

    [ObservableProperty]
    public partial string? TestPhotoPath { get; set; }

    /// <summary>How fast the last test photo came back, so a slow one — the camera taking longer
    /// to write the card — is measured rather than reported as a bug.</summary>
    [ObservableProperty]
    public partial string? TestPhotoLine { get; set; }

    [ObservableProperty]
    public partial bool ShowCardLine { get; set; }

    [ObservableProperty]
    public partial bool HasMovieSettings { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanChange))]
    [NotifyCanExecuteChangedFor(nameof(TakeTestPhotoCommand))]
    public partial bool IsFilming { get; set; }

    public CameraSettingsViewModel(
        ICameraControl camera, ISettingsStore store, IEventSessionService session,
        IEffectiveEventType eventType, ISyncManifestStore manifests, FlowRunner runner,
        TimeProvider time, ILogger<CameraSettingsViewModel> log, LiveViewProfiles? profiles = null)
        : this(camera, store, session, eventType, manifests, runner, time, log,
            BuildDispatcherInvoker(Dispatcher.CurrentDispatcher), profiles)
    {
    }

    internal CameraSettingsViewModel(
        ICameraControl camera, ISettingsStore store, IEventSessionService session,
        IEffectiveEventType eventType, ISyncManifestStore manifests, FlowRunner runner,
        TimeProvider time, ILogger log, Func<Action, Task> uiInvoke,
        LiveViewProfiles? profiles = null)
    {
        _camera = camera;
        _store = store;
        _session = session;
        _eventType = eventType;
        _manifests = manifests;
        _runner = runner;
        _time = time;
        _log = log;
        _uiInvoke = uiInvoke;
        _photos = new GuestPhotos(log);
        _profiles = profiles;
        LiveView = new GuestLiveView(camera, time, uiInvoke, log, profiles);

        // Camera and flow events may arrive off the UI thread, so both handlers run their work
        // through the dispatcher invoker.
        _onStatus = (_, _) => _ = _uiInvoke(ShowStatus);
        _onFlow = (_, _) => _ = _uiInvoke(ShowFlow);
    }

    public GuestLiveView LiveView { get; }

    /// <summary>Let go of the camera's events — the window is closing.</summary>
    public void Dispose()
    {
        _camera.StatusChanged -= _onStatus;
        _runner.Changed -= _onFlow;
        LiveView.Dispose();
    }

    internal Task Sending => _sending;
    internal Task Saving => _saving;

    /// <summary>
    /// Changes are refused while a guest shoots or a test video runs, besides when no camera is
    /// connected.
    /// </summary>
    public bool CanChange => IsConnected && !GuestSessionRunning && !IsFilming;
    public bool CanOpenCameraCheck => !IsOffForShare && !GuestSessionRunning;

    internal bool IsShowing => _entered;

    public ObservableCollection<CameraSettingRow> Settings { get; } = [];

    public ObservableCollection<CameraSettingRow> MovieSettings { get; } = [];

    public IReadOnlyList<CameraMountChoice> MountChoices { get; } =
        [.. CameraMounts.All.Select(mount => new CameraMountChoice(mount, CameraMountChoice.LabelOf(mount)))];

    /// <summary>The top line of the tab for a camera status.</summary>
    public static string TopLineOf(CameraStatus status) => status switch
    {
        { State: CameraState.Ready, Camera: { } camera } => camera.Battery is { } battery
            ? string.Create(CultureInfo.InvariantCulture, $"{camera.Model} connected · battery {battery}%")
            : camera.Model + " connected",
        { State: CameraState.Idle or CameraState.Starting or CameraState.Reconnecting } => LookingLine,
        _ => BoothHealthLines.Camera(status.State, status.Problem) ?? LookingLine,
    };

    /// <summary>The main window shows the tab: wake the camera up and read what it runs.</summary>
    public Task EnterAsync()
    {
        // A test photo is forgotten only on a fresh visit. Switching between the check and the
        // main window keeps it.
        if (!_onScreen && !_forCameraCheck) ForgetTestPhoto();
        _onScreen = true;
        return EnterCoreAsync();
    }

    // A test photo from an earlier visit is not shown again.
    internal void ForgetTestPhoto()
    {
        TestPhoto = null;
        TestPhotoLine = null;
    }

    /// <summary>The main window leaves the tab: closed only when no check still needs it.</summary>
    public Task LeaveAsync()
    {
        _onScreen = false;
        // A check still showing the tab keeps it open; only the last one out closes it.
        return _forCameraCheck ? Task.CompletedTask : LeaveCoreAsync();
    }

    /// <summary>A Cameras card's check shows this model's own settings.</summary>
    internal Task EnterForCameraCheckAsync()
    {
        _forCameraCheck = true;
        return EnterCoreAsync();
    }

    /// <summary>The check closes: the tab under the main window is still on screen, so it stays open.</summary>
    internal Task LeaveForCameraCheckAsync()
    {
        _forCameraCheck = false;
        return _onScreen ? Task.CompletedTask : LeaveCoreAsync();
    }

    private async Task EnterCoreAsync()
    {
        // Entry happens once even when both the main window and a camera check ask for it. The
        // matching leave waits until neither needs the tab.
        if (_entered) return;
        _entered = true;
        // Bumping _visit marks every earlier, still-awaiting entry as stale.
        var visit = ++_visit;
        TopLine = LookingLine;
        try
        {
            var running = await RunningEventAsync().ConfigureAwait(true);
            // A leave, or a leave and a new entry, came while the running event was being read.
            // This visit is over and must not set the lines or hook the flow.
            if (visit != _visit) return;
            switch (running.Kind)
            {
                case EventKind.Share:
                    IsOffForShare = true;
                    break;
                case EventKind.Capture:
                    _inUse = true;
                    InUseLine = "In use by " + running.Name + ": changes apply between guests";
                    _runner.Changed += _onFlow;
                    ShowFlow();
                    break;
                default:
                    _started = true;
                    _log.LogInformation("Capture: the Camera tab starts the camera");
                    _camera.Start();
                    break;
            }
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Capture: the Camera tab couldn't look at the running event");
        }

        // Subscribed only while this visit is current; otherwise a stale entry would leave a
        // handler that the leave has already taken off.
        if (visit == _visit)
        {
            _camera.StatusChanged += _onStatus;
            ShowStatus();
        }
    }

    private async Task LeaveCoreAsync()
    {
        if (!_entered) return;
        _entered = false;
        // Makes any entry still awaiting its running-event read give up.
        _visit++;
        _camera.StatusChanged -= _onStatus;
        _runner.Changed -= _onFlow;
        // Clears the rows and drops _shown, so every answer still in flight for that camera is
        // discarded.
        ShowCamera(null);
        _readOwed = false;
        _inUse = false;
        IsOffForShare = false;
        InUseLine = null;
        GuestSessionRunning = false;
        // Only a camera this tab started is stopped; one started by an event is not touched.
        if (!_started) return;
        _started = false;
        try
        {
            var running = await RunningEventAsync().ConfigureAwait(true);
            // Re-checked after the await: an entry made while the running event was being read
            // sets _started again and takes the camera back. A Capture event that began meanwhile
            // owns the camera too, so it is left running in both cases.
            if (running.Kind == EventKind.Capture || _started) return;
            _log.LogInformation("Capture: the Camera tab stops the camera it started");
            await _camera.StopAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Capture: the Camera tab couldn't stop the camera");
        }
    }

    private bool CanTakeTestPhoto() => CanChange && !IsShooting;

    [RelayCommand(CanExecute = nameof(CanTakeTestPhoto))]
    private async Task TakeTestPhotoAsync()
    {
        IsShooting = true;
        TestPhotoLine = null;
        try
        {
            var started = _time.GetTimestamp();
            var result = await _camera
                .CaptureAsync(TestSessionId, ++_testShots)
                .ConfigureAwait(true);
            var elapsed = _time.GetElapsedTime(started);
            if (result is { Succeeded: true, StagingPath: { } path })
            {
                _noCardAnswer = false;
                await MountTestPhotoAsync(path).ConfigureAwait(true);
                // Releases the earlier test photo before the new one is loaded.
                _photos.KeepOnly([]);
                TestPhoto = await _photos.Load(path, 640, CaptureLook.Color).ConfigureAwait(true);
                TestPhotoPath = path;
                TestPhotoLine = string.Create(CultureInfo.InvariantCulture,
                    $"Time to file: {elapsed.TotalMilliseconds:0} ms");
                _log.LogInformation("Capture: test photo {Path} in {Ms:0} ms", path, elapsed.TotalMilliseconds);
            }
            else
            {
                // A null result counts as a plain failure, not a missing card.
                _noCardAnswer = result?.Code == "noCard";
                TestPhotoLine = _noCardAnswer ? null : TestFailedLine;
                _log.LogWarning("Capture: no test photo ({Code})", result?.Code);
            }
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Capture: the test photo failed");
            TestPhotoLine = TestFailedLine;
        }
        finally
        {
            IsShooting = false;
            // Set in finally so the card line matches both the last answer and the camera's
            // current status, even after an exception.
            ShowCardLine = CardLineDue(_camera.Status);
        }
    }

    /// <summary>Turn the test photo for the camera's mount by stamping its orientation into the file.</summary>
    private async Task MountTestPhotoAsync(string path)
    {
        // A mount with no turn leaves the file untouched.
        if (CameraMounts.TurnOf(Mount) == 0) return;
        try
        {
            await JpegOrientation.StampAsync(path, CameraMounts.ExifOf(Mount)).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            _log.LogWarning(ex, "Capture: couldn't turn the test photo {Path} for the camera's mount", path);
        }
    }

    private void ShowStatus()
    {
        if (!_entered) return;
        var status = _camera.Status;
        TopLine = IsOffForShare ? ShareEventLine : TopLineOf(status);
        // During a Share event no camera is shown even if one reports Ready.
        var camera = !IsOffForShare && status is { State: CameraState.Ready, Camera: { } ready } ? ready : null;
        // Identity is by reference. A new CameraIdentity object counts as a new camera and
        // rebuilds everything; the same object leaves the rows as they are.
        if (!ReferenceEquals(camera, _shown)) ShowCamera(camera);
        ShowCardLine = CardLineDue(status);
    }

    /// <summary>Show the controls for one camera, or for none.</summary>
    private void ShowCamera(CameraIdentity? camera)
    {
        _shown = camera;
        _noCardAnswer = false;
        IsConnected = camera is not null;
        Settings.Clear();
        ForgetMovieSettings();
        SettingsLine = null;
        if (camera is not null) _ = ConnectedAsync(camera);
    }

    /// <summary>The card line shows after a test photo found no card, or while the ready camera
    /// reports none.</summary>
    private bool CardLineDue(CameraStatus? status) =>
        _noCardAnswer
        || status is { State: CameraState.Ready, Problem: "noCard" };

    /// <summary>
    /// A Capture event alone does not lock the controls; a guest's session must be running in the
    /// flow.
    /// </summary>
    private bool GuestOnCamera => _inUse && _runner.Session is not null;

    /// <summary>The guest's session came or went: lock the controls while it runs, and do a read
    /// owed since once the camera is free again.</summary>
    private void ShowFlow()
    {
        // Only a Capture event hooks the flow, so flow changes are ignored otherwise.
        if (!_entered || !_inUse) return;
        GuestSessionRunning = GuestOnCamera;
        if (!GuestSessionRunning && _readOwed && _shown is { } camera)
        {
            // The owed read is cleared first, so a second flow change cannot start it twice.
            _readOwed = false;
            _ = ReadAsync(camera);
        }
    }

    private async Task ConnectedAsync(CameraIdentity camera)
    {
        try
        {
            await ShowProfileAsync(camera).ConfigureAwait(true);
            await ReadAsync(camera).ConfigureAwait(true);
            await ReadAgainAsync(camera).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Capture: the Camera tab couldn't show the {Model}", camera.Model);
        }
    }

    private async Task ShowProfileAsync(CameraIdentity camera)
    {
        CameraProfile profile;
        try
        {
            var settings = await _store.LoadAsync().ConfigureAwait(true);
            profile = settings.Camera.For(camera.Model);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Capture: couldn't read the {Model} camera profile; showing the defaults",
                camera.Model);
            profile = CameraProfile.Defaults;
        }

        // The camera changed while the profile loaded, so these values belong to another camera
        // and are dropped.
        if (!ReferenceEquals(camera, _shown)) return; // changed while the profile was being read

        // Stops the change handlers below from saving values that were just read back from the
        // profile.
        _showingProfile = true;
        try
        {
            ShutterLeadText = profile.LeadMs.ToString(CultureInfo.InvariantCulture);
            IsLeadInvalid = false;
            FocusBeforeShot = profile.FocusBeforeShot;
            BrightenLiveView = profile.BrightenLiveView;
            // A mount with no turn is shown as landscape, so every no-turn mount appears as one
            // choice.
            Mount = CameraMounts.TurnOf(profile.Mount) == 0 ? "landscape" : profile.Mount;
        }
        finally
        {
            _showingProfile = false;
        }
    }

    private async Task ReadAsync(CameraIdentity camera)
    {
        if (GuestOnCamera)
        {
            _readOwed = true; // the worker has one exchange line — a read now would sit behind the guest's capture
            return;
        }

        if (IsFilming) return; // the movie controls, not these, run then

        // Each read or send takes a new number. Only the answer to the newest one may fill the
        // rows, so a slow older read cannot overwrite a fresher answer.
        var read = ++_reads;
        try
        {
            var readings = await _camera.GetPropertiesAsync().ConfigureAwait(true);
            // The answer is also dropped if the camera changed while it was being read.
            if (read != _reads || !ReferenceEquals(camera, _shown)) return;
            Show(readings);
        }
        catch (CameraCommandException ex)
        {
            _log.LogWarning("Capture: the Camera tab couldn't read the camera's settings ({Code}: {Message})",
                ex.Code, ex.Message);
            if (read == _reads && ReferenceEquals(camera, _shown)) SettingsLine = ReadFailedLine;
        }
    }

    private async Task ReadAgainAsync(CameraIdentity camera)
    {
        // Delayed through the TimeProvider, so a test clock can advance it.
        await Task.Delay(ReadAgain, _time).ConfigureAwait(true);
        if (!ReferenceEquals(camera, _shown)) return;
        await ReadAsync(camera).ConfigureAwait(true);
    }

    /// <summary>
    /// Show what the camera answered, in the same order every time — the known settings first, the
    /// rest by name. The rows are only rebuilt when the set of names changes, so the control in use
    /// keeps its place; otherwise each row just shows its new reading.
    /// </summary>
    private void Show(IReadOnlyList<CameraProperty> readings)
    {
        var shown = readings
            .OrderBy(reading => Rank(reading.Name))
            .ThenBy(reading => reading.Name, StringComparer.Ordinal)
            .ToList();

        // Rows are rebuilt only when the ordered names differ. Otherwise the existing rows are
        // reused, so the control in use keeps its place and focus.
        if (!shown.Select(reading => reading.Name).SequenceEqual(Settings.Select(row => row.Name), StringComparer.Ordinal))
        {
            Settings.Clear();
            foreach (var reading in shown) Settings.Add(ToRow(reading));
        }

        // The index lines up only because the check above left Settings in the same order as
        // shown.
        for (var index = 0; index < shown.Count; index++) Settings[index].Show(shown[index]);
    }

    private CameraSettingRow ToRow(CameraProperty reading) => new(reading.Name, LabelOf(reading.Name), OnPicked);

    /// <summary>
    /// A pick goes to the camera, and its answer comes back as the whole set of settings again, so
    /// a change that locks another setting shows at once. The value asked for is kept in the
    /// camera's profile.
    /// </summary>
    private void OnPicked(CameraSettingRow row, string value)
    {
        // Each send awaits the one before it. For example, picks A then B reach the camera as A
        // then B, so the camera ends on B.
        _sending = SendAsync(_sending, _shown, row.Name, value);
    }

    // One change at a time, so whatever the user asked for last is what the camera ends on.
    private async Task SendAsync(Task before, CameraIdentity? camera, string name, string value)
    {
        // The send itself holds no try, so awaiting the earlier send does not throw here.
        await before.ConfigureAwait(true);
        // A change that has waited out another is asked for nothing if the camera went since.
        if (camera is null || !ReferenceEquals(camera, _shown) || IsFilming) return;
        try
        {
            // Takes a read number, so an earlier read still in flight is dropped and cannot undo
            // this change on screen.
            var read = ++_reads;
            try
            {
                var readings = await _camera.SetPropertyAsync(name, value).ConfigureAwait(true);
                if (read == _reads && ReferenceEquals(camera, _shown))
                {
                    SettingsLine = null;
                    Show(readings);
                }

                // Saved only after the camera took the value; a refused value never reaches the
                // profile.
                await SaveAsync(camera.Model, profile => profile with
                    {
                        Values = With(profile.Values, name, value),
                    }).ConfigureAwait(true);
                // A shooting-mode change can change other settings after the answer comes back, so
                // the settings are read once more after ReadAgain.
                if (name == "aeMode") _ = ReadAgainAsync(camera);
            }
            catch (CameraCommandException ex)
            {
                _log.LogWarning("Capture: the camera didn't take {Name} '{Value}' from the Camera tab ({Code}: {Message})",
                    name, value, ex.Code, ex.Message);
                if (ReferenceEquals(camera, _shown))
                {
                    SettingsLine = RefusedLine;
                    // Puts the row back to its last reading, so the control does not show a value
                    // the camera refused.
                    Settings.FirstOrDefault(row => row.Name == name)?.Revert();
                }
            }
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Capture: the Camera tab couldn't send {Name}", name);
        }
    }

    /// <summary>Write one change into the camera's profile, keeping every other change there is.</summary>
    private Task SaveAsync(string model, Func<CameraProfile, CameraProfile> change)
    {
        // The chain is replaced before the returned task runs, so the next save always waits for
        // this one.
        _saving = SaveAfterAsync(_saving, model, change);
        return _saving;
    }

    // The whole settings file is written, so each save waits for the one before: otherwise two
    // saves would read the same old profile and one would write back without the other.
    private async Task SaveAfterAsync(Task before, string model, Func<CameraProfile, CameraProfile> change)
    {
        // Earlier saves catch their own errors, so one failed save does not stop the ones after
        // it.
        await before.ConfigureAwait(true);
        try
        {
            var settings = await _store.LoadAsync().ConfigureAwait(true);
            var profile = settings.Camera.For(model);
            var changed = change(profile);
            // An unchanged profile is not written, which saves a whole-file write for a repeated
            // value.
            if (changed.Equals(profile)) return;

            await _store.SaveAsync(settings with
            {
                Camera = new CameraSettings
                {
                    // The other cameras' profiles stay exactly as they were: one camera's change is
                    // not another's.
                    Profiles = new Dictionary<string, CameraProfile>(settings.Camera.Profiles, StringComparer.Ordinal)
                    {
                        [model] = changed,
                    },
                },
            }).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Capture: couldn't save the {Model} camera profile", model);
            SettingsLine = SaveFailedLine;
        }
    }

    private async Task<RunningEvent> RunningEventAsync()
    {
        var eventId = _session.CurrentEventId;
        // With no event id, a named offline event counts as Share and no name counts as no event.
        if (string.IsNullOrEmpty(eventId))
            return new RunningEvent(string.IsNullOrEmpty(_session.CurrentOfflineEventName) ? EventKind.None : EventKind.Share, null);
        // Any event type other than Capture keeps the camera off, the same as Share.
        if (await _eventType.GetAsync().ConfigureAwait(true) != EventType.Capture) return new RunningEvent(EventKind.Share, null);

        string? name = null;
        try
        {
            name = (await _manifests.ReadAsync(eventId, CancellationToken.None).ConfigureAwait(true))?.Name;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Capture: couldn't read event {EventId}'s name for the Camera tab", eventId);
        }

        // A missing or blank manifest name falls back to "the event", so the in-use line always
        // reads as a sentence.
        return new RunningEvent(EventKind.Capture, string.IsNullOrWhiteSpace(name) ? "the event" : name);
    }

    /// <summary>A test video starts: the settings controls are locked until it ends.</summary>
    internal async Task FilmingStartsAsync()
    {
        IsFilming = true;
        // Bumps the read number so any read already in flight is dropped instead of filling the
        // locked controls. Waiting on _sending lets the change under way finish before filming
        // starts.
        _reads++;
        await _sending.ConfigureAwait(true);
    }

    /// <summary>The test video ended: read the camera's settings again.</summary>
    internal void FilmingEnds()
    {
        IsFilming = false;
        // Settings may have moved during filming, and reads were skipped while it ran.
        if (_shown is { } camera) _ = ReadAsync(camera);
    }

    /// <summary>The movie values kept for a camera model, once every save before is written.</summary>
    internal async Task<IReadOnlyDictionary<string, string>> MovieValuesAsync(string model)
    {
        // Waits for queued saves, so a movie value picked just before is in the profile that is
        // read.
        await _saving.ConfigureAwait(true);
        CameraProfile profile;
        try
        {
            var settings = await _store.LoadAsync().ConfigureAwait(true);
            profile = settings.Camera.For(model);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Capture: couldn't read the {Model} camera profile; a test video films with the booth's movie settings",
                model);
            profile = CameraProfile.Defaults;
        }

        return CameraMovieValues.For(profile, "video");
    }

    /// <summary>Show the movie settings the camera read during a test video.</summary>
    internal void ShowMovieSettings(CameraIdentity camera, IReadOnlyList<CameraProperty> readings)
    {
        if (!ReferenceEquals(camera, _shown)) return;

        // Only the movie names are kept, in the _labels order: aperture, then shutter speed, then
        // ISO.
        var shown = readings
            .Where(reading => _movieNames.Contains(reading.Name, StringComparer.Ordinal))
            .OrderBy(reading => Rank(reading.Name))
            .Select(WithIsoAuto)
            .ToList();

        if (!shown.Select(reading => reading.Name).SequenceEqual(MovieSettings.Select(row => row.Name), StringComparer.Ordinal))
        {
            MovieSettings.Clear();
            foreach (var reading in shown)
                MovieSettings.Add(new CameraSettingRow(reading.Name, LabelOf(reading.Name), OnMoviePicked));
        }

        // The readings are rebuilt each time, so no entry remains for a name the camera no longer
        // reports.
        _movieReadings.Clear();
        for (var index = 0; index < shown.Count; index++)
        {
            _movieReadings[shown[index].Name] = shown[index];
            MovieSettings[index].Show(shown[index]);
        }

        HasMovieSettings = MovieSettings.Count > 0;
    }

    private void ForgetMovieSettings()
    {
        MovieSettings.Clear();
        _movieReadings.Clear();
        HasMovieSettings = false;
    }

    private void OnMoviePicked(CameraSettingRow row, string value)
    {
        // A movie pick goes to no camera, so it does not queue behind _sending. Its save still
        // chains through SaveAsync.
        _ = KeepMovieValueAsync(_shown, row, value);
    }

    // A movie value is not sent to the camera: it is kept in the profile for the next video.
    private async Task KeepMovieValueAsync(CameraIdentity? camera, CameraSettingRow row, string value)
    {
        // A pick is dropped when there is no camera or no reading, since the reading supplies the
        // row's allowed values.
        if (camera is null || !_movieReadings.TryGetValue(row.Name, out var reading)) return;

        _log.LogInformation("Capture: the Camera tab keeps {Name} '{Value}' for the {Model}'s movies",
            row.Name, value, camera.Model);
        await SaveAsync(camera.Model, profile => profile with
            {
                MovieValues = With(profile.MovieValues ?? _noValues, row.Name, value),
            }).ConfigureAwait(true);

        // The row is updated only if the same camera is showing and this row was not replaced
        // while the save ran.
        if (ReferenceEquals(camera, _shown) && MovieSettings.Contains(row))
        {
            var kept = reading with { Value = value };
            _movieReadings[row.Name] = kept;
            row.Show(kept);
        }
    }

    // Movies can always leave the ISO to the camera, even when the stills list doesn't offer it.
    private static CameraProperty WithIsoAuto(CameraProperty reading) =>
        reading.Name == "iso" && reading.Allowed.Count > 0
            && !reading.Allowed.Contains("Auto", StringComparer.Ordinal)
            ? reading with { Allowed = ["Auto", .. reading.Allowed] }
            : reading;

    partial void OnShutterLeadTextChanged(string value)
    {
        if (_showingProfile) return;
        // NumberStyles.None accepts digits only: no sign, no spaces (they are trimmed first), no
        // separators. Together with the limit this gives 0 to 500. "-5", "5.0" and a value too
        // large for int all fail.
        var valid = int.TryParse(value.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var ms)
            && ms <= CameraProfile.MaxShutterLeadMs;
        IsLeadInvalid = !valid;
        // A valid lead with no camera shown is checked but not saved, since there is no model to
        // file it under.
        if (valid && _shown is { } camera)
            _ = SaveAsync(camera.Model, profile => profile with { ShutterLeadMs = ms });
    }

    partial void OnFocusBeforeShotChanged(bool value)
    {
        if (_showingProfile || _shown is not { } camera) return;
        _ = SaveAsync(camera.Model, profile => profile with { FocusBeforeShot = value });
    }

    partial void OnBrightenLiveViewChanged(bool value)
    {
        if (_showingProfile || _shown is not { } camera) return;
        // The live view gets the setting at once, without waiting for the file write.
        _profiles?.SetBrighten(camera.Model, value);
        _ = SaveAsync(camera.Model, profile => profile with { BrightenLiveView = value });
    }

    partial void OnMountChanged(string value)
    {
        if (_showingProfile || _shown is not { } camera) return;
        // The live view gets the mount at once; the saved profile follows through the save chain.
        _profiles?.SetMount(camera.Model, value);
        _ = SaveAsync(camera.Model, profile => profile with { Mount = value });
    }

    /// <summary>
    /// Returns a new dictionary. The profile's own values are never changed in place, so comparing
    /// old and new profiles still works.
    /// </summary>
    private static Dictionary<string, string> With(IReadOnlyDictionary<string, string> values, string name, string value) =>
        new(values, StringComparer.Ordinal) { [name] = value };

    private static int Rank(string name)
    {
        var index = Array.FindIndex(_labels, label => label.Name == name);
        // Unknown names rank after every known one: with eight labels they get 8, then sort by
        // name.
        return index < 0 ? _labels.Length : index;
    }

    private static string LabelOf(string name)
    {
        var index = Array.FindIndex(_labels, label => label.Name == name);
        // An unknown name is shown as the name itself.
        return index < 0 ? name : _labels[index].Label;
    }

    /// <summary>Runs each action on the dispatcher: at once when already on it.</summary>
    private static Func<Action, Task> BuildDispatcherInvoker(Dispatcher dispatcher) =>
        action =>
        {
            // Already on the dispatcher, the action runs inline, so the state it sets is visible
            // as soon as the call returns.
            if (dispatcher.CheckAccess())
            {
                action();
                return Task.CompletedTask;
            }

            return dispatcher.InvokeAsync(action).Task;
        };

    private enum EventKind { None, Share, Capture }

    private readonly record struct RunningEvent(EventKind Kind, string? Name);
}
