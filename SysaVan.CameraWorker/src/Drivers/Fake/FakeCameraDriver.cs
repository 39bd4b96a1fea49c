/*
 * A camera driver with no camera behind it, driven in two halves: the command methods check state
 * and only queue or flag work, and Pump, called repeatedly on the worker's thread, does that work
 * and raises the result events. On each pass Pump reads the control files, may drop the
 * connection, writes a live view frame when one is due, turns that frame into a burst frame while
 * a burst runs, saves queued shots in order and then runs the movie pump. Nearly every command
 * returns notConnected until Connect succeeds. Zoom and the focus spot are kept in 6000 × 4000
 * camera coordinates, separate from the live view image size.
 */
using System.Collections.Concurrent;
using SysaVan.CameraWorker.Ipc;
using SysaVan.CameraWorker.LiveView;

namespace SysaVan.CameraWorker.Drivers.Fake;

/// <summary>
/// A camera that isn't one. It runs against the same live view writer, the same stills staging and
/// the same events as a real camera, so the booth's own tests don't need a camera. The pictures come
/// from <see cref="FakeFrameSource"/>, and files in a control folder make it act out a camera's faults.
/// </summary>
internal sealed partial class FakeCameraDriver : ICameraDriver, IDisposable
{
    /// <summary>
    /// The one camera ListCameras reports; Connect takes this id or null.
    /// </summary>
    public const string CameraId = "fake-0";
    public const string Model = "Fake camera";
    public const string Serial = "FAKE0001";
    public const string Firmware = "1.0.0";
    public const int AfMode = 1;

    /// <summary>
    /// "Camera coordinates" the way Canon's are — 6000 × 4000, not the size of the live view image.
    /// Keeping these separate is what lets the booth's coordinate handling be exercised without a camera.
    /// </summary>
    public const int CoordinateWidth = 6000;
    public const int CoordinateHeight = 4000;

    /// <summary>
    /// At fit the spot is sized as at 5×, so it is 1200 × 800 rather than the whole frame.
    /// </summary>
    private const int FitSpotZoom = 5;

    private readonly FakeFrameSource _frames;
    private readonly string _stagingFolder;
    private readonly TimeProvider _time;
    private readonly TimeSpan _liveViewInterval;
    private readonly WorkerLog _log;
    private readonly FakeCameraControls _controls;
    /// <summary>
    /// Current value of each property by exact name, starting at the defaults; SetProperty only
    /// ever stores a value from the property's allowed list.
    /// </summary>
    private readonly Dictionary<string, string> _values;

    /// <summary>
    /// Created by the first StartLiveView and kept through stops and disconnects; only Dispose
    /// releases it.
    /// </summary>
    private LiveViewWriter? _liveView;
    /// <summary>
    /// Set while a burst collects frames; Burst refuses a second one as busy until this is cleared.
    /// </summary>
    private RunningBurst? _burst;
    private bool _connected;
    private bool _liveViewRunning;
    /// <summary>
    /// Set by the first frame that doesn't fit and never cleared, so the log warns about that only
    /// once.
    /// </summary>
    private bool _reportedOversize;
    /// <summary>
    /// Limits the no-card warning to once per connection; Connect clears it when coming back from
    /// disconnected.
    /// </summary>
    private bool _warnedNoCard;
    /// <summary>
    /// When the next live view frame is due; Burst pulls it to now so the burst starts on the next
    /// pump.
    /// </summary>
    private DateTimeOffset _nextFrameAt;

    /// <summary>
    /// Plenty of card for a booth shoot, so the shortage check doesn't fire by accident.
    /// </summary>
    public const long CardFreeBytes = 30L * 1024 * 1024 * 1024;

    /// <summary>
    /// The frame rate of the filmed slow motion.
    /// </summary>
    public const int SlowmoFps = 120;

    private const string ClipResourcePrefix = "SysaVan.CameraWorker.FakeClips.";

    /// <summary>
    /// Shots taken by Capture and not yet saved; Pump saves them, or LoseCamera fails them.
    /// </summary>
    private readonly Queue<PendingShot> _shots = [];

    // Movie recording, done on the worker's thread by PumpMovie.
    private PendingPrepare? _prepare;
    private Recording? _recording;

    /// <summary>
    /// Zoom starts at fit with the spot centred at (3000, 2000).
    /// </summary>
    private int _zoom = CameraIpc.EvfZoomFit;
    private int _spotCenterX = CoordinateWidth / 2;
    private int _spotCenterY = CoordinateHeight / 2;

    /// <summary>
    /// The movie-mode settings last prepared, exactly as they arrived from the booth.
    /// </summary>
    internal IReadOnlyDictionary<string, string> MovieValues { get; private set; } = NoMovieValues;
    private string? _purpose;
    private bool _inMovieMode;
    private bool _highFrameRate;
    /// <summary>
    /// How many EndMovie calls still owe a MovieEnded event; PumpMovie raises one per call.
    /// </summary>
    private int _endsOwed;
    /// <summary>
    /// Makes the next PumpMovie send the movie state even if it hasn't changed; Connect sets it.
    /// </summary>
    private bool _movieStateOwed;
    /// <summary>
    /// The state last sent to the booth. It stays null only until the first pump after Connect, and
    /// that pump sends the state because the owed flag is set, without comparing.
    /// </summary>
    private MovieStateEvent _lastMovieState = null!;

    public FakeCameraDriver(
        FakeFrameSource frames, string stagingFolder, TimeProvider time, WorkerLog log,
        TimeSpan? liveViewInterval = null, string? controlFolder = null)
    {
        _frames = frames;
        _stagingFolder = stagingFolder;
        _time = time;
        _log = log;
        // Without an interval, frames are due every 50 ms.
        _liveViewInterval = liveViewInterval ?? DefaultLiveViewInterval;
        _controls = new FakeCameraControls(controlFolder, time);
        // A separate copy of the defaults, so setting a property never changes _defaultProperties.
        _values = _defaultProperties.ToDictionary(p => p.Name, p => p.Value, StringComparer.Ordinal);
    }

    public event EventHandler<ConnectedEvent>? Connected;
    public event EventHandler<DisconnectedEvent>? Disconnected;
    public event EventHandler<WarningEvent>? Warning;
    public event EventHandler<ShutterPressedEvent>? ShutterPressed;
    public event EventHandler<CaptureCompleteEvent>? Captured;
    public event EventHandler<CaptureFailedEvent>? CaptureFailed;
    public event EventHandler<BurstCompleteEvent>? BurstComplete;
    public event EventHandler<CaptureFailedEvent>? BurstFailed;

    /// <summary>
    /// Zero until live view has been started at least once.
    /// </summary>
    public long LiveViewFrameCount => _liveView?.FrameCount ?? 0;

    public void Pump()
    {
        // Controls are read first, so an unplug takes effect on this pass: LoseCamera clears
        // _liveViewRunning, so no frame is written and no shot is saved after it.
        _controls.CheckIfDue();
        if (_connected && _controls.Unplugged) LoseCamera();

        if (_liveViewRunning && _liveView is { } writer)
        {
            var now = _time.GetUtcNow();
            if (now >= _nextFrameAt)
            {
                var frame = WriteLiveViewFrame();

                // A burst's frames are the live view frames themselves, a beat apart, for as long
                // as the burst runs.
                if (_burst is { } burst) SaveBurstFrame(burst, frame);

                // A pump that falls more than one interval behind restarts the schedule from now
                // instead of writing a run of catch-up frames. Example at 50 ms: due at 100,
                // pumped at 120, lag 20, next due 150; pumped at 300, lag 200, next due 350.
                _nextFrameAt = now - _nextFrameAt > _liveViewInterval ? now + _liveViewInterval : _nextFrameAt + _liveViewInterval;
            }
        }

        while (_shots.TryDequeue(out var shot)) SaveShot(shot);
        // The movie pump runs whether or not live view is on.
        PumpMovie();
    }

    public DriverResult<IReadOnlyList<CameraInfo>> ListCameras() =>
        DriverResult<IReadOnlyList<CameraInfo>>.Success([new CameraInfo { Id = CameraId, Model = Model }]);

    public DriverResult<ConnectedEvent> Connect(string? cameraId)
    {
        // A null id means the only camera there is.
        if (cameraId is not null && cameraId != CameraId)
            return DriverResult<ConnectedEvent>.Fail("noCamera", $"No camera '{cameraId}'");
        _controls.CheckNow();
        // An unplug control file makes connecting fail with noCamera for as long as it is there.
        if (_controls.Unplugged)
            return DriverResult<ConnectedEvent>.Fail("noCamera", "No camera found");

        // Coming back out of the dropped state (or starting out) puts the camera back to taking photos.
        if (!_connected)
        {
            _warnedNoCard = false;
            PutBackForPhotos();
        }

        _connected = true;
        // Set on every successful Connect, including one made while already connected.
        _movieStateOwed = true; // the booth hears what the camera is like now, once
        return DriverResult<ConnectedEvent>.Success(new ConnectedEvent
        {
            Model = Model,
            Serial = Serial,
            Battery = 100,
            Firmware = Firmware,
            Capabilities = _capabilities,
        });
    }

    /// <summary>
    /// Queued shots stay queued. A running burst and any movie prepare or recording fail as
    /// retryable. Movie mode itself is only reset on the next Connect.
    /// </summary>
    public DriverResult Disconnect()
    {
        _liveViewRunning = false;
        _connected = false;
        FailBurst("notConnected", retryable: true);
        FailMovie("notConnected", retryable: true);
        return DriverResult.Ok;
    }

    public DriverResult<LiveViewStartedEvent> StartLiveView()
    {
        if (!_connected) return DriverResult<LiveViewStartedEvent>.Fail("notConnected", "No camera connected");
        // Zoom goes back to fit only when live view was off, so a repeated start keeps the current
        // zoom.
        if (!_liveViewRunning) _zoom = CameraIpc.EvfZoomFit;

        _liveView ??= new LiveViewWriter(LiveViewBuffer.NewName(), LiveViewBuffer.DefaultCapacityBytes);
        _liveViewRunning = true;

        // A frame is written at once so its size can be reported and the buffer holds an image.
        // The next one is due one interval later.
        var frame = WriteLiveViewFrame();
        _nextFrameAt = _time.GetUtcNow() + _liveViewInterval;
        return DriverResult<LiveViewStartedEvent>.Success(new LiveViewStartedEvent
        {
            MmfName = _liveView.Name,
            Width = frame.Width,
            Height = frame.Height,
        });
    }

    /// <summary>
    /// Works whether or not the camera is connected. A burst needs live view, so one in progress
    /// fails as not retryable.
    /// </summary>
    public DriverResult StopLiveView()
    {
        _liveViewRunning = false;
        FailBurst("liveViewOff", retryable: false);
        return DriverResult.Ok;
    }

    public DriverResult Focus()
    {
        if (!_connected) return DriverResult.Fail("notConnected", "No camera connected");
        // Does no focusing; with the slow-focus control it only blocks the calling thread.
        HoldIfSlow("focus");
        return DriverResult.Ok;
    }

    /// <summary>
    /// Returns before the file exists: the still is written on the next Pump. ShutterPressed is
    /// raised here with FiresAt set to the press time plus preTriggerMs, while the later Captured
    /// event carries the press time itself.
    /// </summary>
    public DriverResult Capture(string sessionId, int shotIndex, int preTriggerMs)
    {
        if (!_connected) return DriverResult.Fail("notConnected", "No camera connected");
        // A busy control refuses the shot before anything is queued or announced.
        if (_controls.Busy) return DriverResult.Busy;
        HoldIfSlow("shot");

        var pressedAt = _time.GetUtcNow();
        _shots.Enqueue(new PendingShot(sessionId, shotIndex, pressedAt));
        ShutterPressed?.Invoke(this, new ShutterPressedEvent
        {
            SessionId = sessionId,
            ShotIndex = shotIndex,
            FiresAt = pressedAt.AddMilliseconds(preTriggerMs),
        });
        return DriverResult.Ok;
    }

    public DriverResult Burst(string sessionId, int durationMs)
    {
        if (!_connected) return DriverResult.Fail("notConnected", "No camera connected");
        if (!_liveViewRunning)
            return DriverResult.Fail("liveViewOff", "A burst records live view; start it first");
        if (_burst is not null) return DriverResult.Busy;

        // One frame per live view interval, rounded up, and at least one. At 50 ms, 1000 ms gives
        // 20 frames, 120 ms gives ceil(2.4) = 3, and 0 or a negative duration gives 1.
        var frameCount = Math.Max(1, (int)Math.Ceiling(durationMs / _liveViewInterval.TotalMilliseconds));
        // Burst frames go in a folder per session under staging, unlike stills, which sit directly
        // in staging.
        _burst = new RunningBurst(sessionId, Path.Combine(_stagingFolder, sessionId), frameCount);
        _nextFrameAt = _time.GetUtcNow(); // the next live view frame is one of the burst's
        return DriverResult.Ok;
    }

    public DriverResult<IReadOnlyList<CameraProperty>> GetProperties()
    {
        if (!_connected) return DriverResult<IReadOnlyList<CameraProperty>>.Fail("notConnected", "No camera connected");
        // Copies of the defaults, in their fixed order, each carrying its current value.
        return DriverResult<IReadOnlyList<CameraProperty>>.Success(
            _defaultProperties.Select(p => p with { Value = _values[p.Name] }).ToArray());
    }

    public DriverResult SetProperty(string name, string value)
    {
        if (!_connected) return DriverResult.Fail("notConnected", "No camera connected");
        var property = Array.Find(_defaultProperties, p => p.Name == name);
        if (property is null) return DriverResult.Fail("unknownProperty", $"No property '{name}'");
        // Both the name lookup and this value check are exact and case-sensitive.
        if (!property.Allowed.Contains(value, StringComparer.Ordinal))
            return DriverResult.Fail("invalidValue", $"'{value}' is not allowed for '{name}'");
        _values[name] = value;
        return DriverResult.Ok;
    }

    public DriverResult<EvfCapsEvent> GetEvfCaps() => _connected
        ? DriverResult<EvfCapsEvent>.Success(new EvfCapsEvent { ZoomSteps = ZoomSteps, AfMode = AfMode })
        : DriverResult<EvfCapsEvent>.Fail("notConnected", "No camera connected");

    public DriverResult<EvfStateEvent> SetEvfZoom(int zoom)
    {
        if (!_connected) return DriverResult<EvfStateEvent>.Fail("notConnected", "No camera connected");
        // Accepts only a value listed in ZoomSteps.
        if (!ZoomSteps.Contains(zoom))
            return DriverResult<EvfStateEvent>.Fail("invalidValue", $"{zoom} is not one of the camera's zoom steps");
        _zoom = zoom;
        return DriverResult<EvfStateEvent>.Success(EvfState());
    }

    public DriverResult<EvfStateEvent> SetEvfZoomPosition(int x, int y)
    {
        if (!_connected) return DriverResult<EvfStateEvent>.Fail("notConnected", "No camera connected");

        // x and y are taken as the spot's top-left corner, clamped so the spot stays inside the
        // frame, and stored as its centre. Example at 10×: the spot is 600 × 400, x = 5800 clamps
        // to 5400, and the centre becomes 5700.
        var (width, height) = SpotSize();
        _spotCenterX = Math.Clamp(x, 0, CoordinateWidth - width) + width / 2;
        _spotCenterY = Math.Clamp(y, 0, CoordinateHeight - height) + height / 2;
        return DriverResult<EvfStateEvent>.Success(EvfState());
    }

    public DriverResult<EvfStateEvent> GetEvfState() => _connected
        ? DriverResult<EvfStateEvent>.Success(EvfState())
        : DriverResult<EvfStateEvent>.Fail("notConnected", "No camera connected");

    /// <summary>
    /// Drops a running burst and any movie work without raising failure events, then releases the
    /// live view buffer.
    /// </summary>
    public void Dispose()
    {
        _liveViewRunning = false;
        _burst = null;
        _prepare = null;
        _recording = null;
        _liveView?.Dispose();
        _liveView = null;
    }

    private FakeFrame WriteLiveViewFrame()
    {
        var frame = _frames.NextLiveViewFrame();
        // A frame that doesn't fit is skipped in the buffer but still returned, so a burst still
        // saves it. With no writer, nothing is written.
        if (_liveView is { } writer && !writer.TryWrite(frame.Jpeg, frame.Width, frame.Height) && !_reportedOversize)
        {
            _reportedOversize = true;
            _log.Warn($"Fake camera: a {frame.Jpeg.Length}-byte frame doesn't fit live view; skipping frames that don't fit");
        }
        return frame;
    }

    /// <summary>
    /// The still comes from NextStill, not from the live view frame. It is named from the session
    /// and a two-digit index: shot 3 of "abc" is "abc_03.jpg", shot 123 is "abc_123.jpg".
    /// </summary>
    private void SaveShot(PendingShot shot)
    {
        // The card is checked when the shot is saved, not when Capture was called.
        if (_controls.NoCard)
        {
            FailNoCard(shot);
            return;
        }

        var dest = Path.Combine(_stagingFolder, $"{shot.SessionId}_{shot.ShotIndex:D2}.jpg");
        try
        {
            Directory.CreateDirectory(_stagingFolder);
            File.WriteAllBytes(dest, _frames.NextStill().Jpeg);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Error($"Fake camera: couldn't save shot {shot.ShotIndex} of {shot.SessionId}", ex);
            CaptureFailed?.Invoke(this, new CaptureFailedEvent
            {
                SessionId = shot.SessionId,
                ShotIndex = shot.ShotIndex,
                Code = "saveFailed",
                Retryable = true,
            });
            return;
        }

        Captured?.Invoke(this, new CaptureCompleteEvent
        {
            SessionId = shot.SessionId,
            ShotIndex = shot.ShotIndex,
            StagingPath = dest,
            ShutterAt = shot.ShutterAt,
        });
    }

    /// <summary>
    /// The index is 1-based, taken from the frames saved so far, and each saved frame is derived
    /// from the live view frame passed in. Frame 7 of "abc" is "abc_burst_007.jpg".
    /// </summary>
    private void SaveBurstFrame(RunningBurst burst, FakeFrame liveViewFrame)
    {
        var index = burst.Frames.Count + 1;
        var frame = _frames.BurstFrame(liveViewFrame, index);
        var dest = Path.Combine(burst.Folder, $"{burst.SessionId}_burst_{index:D3}.jpg");

        try
        {
            Directory.CreateDirectory(burst.Folder);
            File.WriteAllBytes(dest, frame.Jpeg);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Error($"Fake camera: couldn't save frame {index} of the burst for {burst.SessionId}", ex);
            // A failed save ends the whole burst; frames already written stay on disk.
            FailBurst("saveFailed", retryable: true);
            return;
        }

        // The burst reports the size of its first frame.
        if (index == 1)
        {
            burst.Width = frame.Width;
            burst.Height = frame.Height;
        }
        burst.Frames.Add(dest);

        if (burst.Frames.Count < burst.FrameCount) return;

        // Done. Left running, the loop would keep adding frames to a burst the booth is already collecting.
        _burst = null;
        // Fps is the nominal live view rate, 20 at 50 ms. Frames are only written on pumps, so
        // when pumps lag their real spacing can be longer.
        BurstComplete?.Invoke(this, new BurstCompleteEvent
        {
            SessionId = burst.SessionId,
            Frames = burst.Frames,
            Fps = 1000.0 / _liveViewInterval.TotalMilliseconds,
            Width = burst.Width,
            Height = burst.Height,
        });
    }

    /// <summary>
    /// Every shot fails as not retryable, but the log line and the Warning event come only once per
    /// connection.
    /// </summary>
    private void FailNoCard(PendingShot shot)
    {
        CaptureFailed?.Invoke(this, new CaptureFailedEvent
        {
            SessionId = shot.SessionId,
            ShotIndex = shot.ShotIndex,
            Code = "noCard",
            Retryable = false,
        });

        if (_warnedNoCard) return;
        _warnedNoCard = true;
        _log.Warn("Fake camera: the 'nocard' file is in its folder, so it won't shoot without a card");
        Warning?.Invoke(this, new WarningEvent
        {
            Code = "noCard",
            Message = "The camera won't shoot without a card. Turn on Release shutter without card in its menu.",
        });
    }

    /// <summary>
    /// Queued shots fail first, then Disconnect fails the burst and movie work, and only then is
    /// Disconnected raised.
    /// </summary>
    private void LoseCamera()
    {
        _log.Warn("Fake camera: the 'unplug' file is in its folder, so the camera went away; the booth reconnects once it's gone");

        // Photos waiting to be saved become failures, so the booth gets every shot's reply.
        while (_shots.TryDequeue(out var shot))
            CaptureFailed?.Invoke(this, new CaptureFailedEvent
            {
                SessionId = shot.SessionId,
                ShotIndex = shot.ShotIndex,
                Code = "notConnected",
                Retryable = true,
            });

        // Not connected, so the worker reconnects once the control file is gone.
        Disconnect();
        Disconnected?.Invoke(this, new DisconnectedEvent { Reason = "unplugged" });
    }

    /// <summary>
    /// Sleeps on the worker's thread, so nothing pumps during the hold.
    /// </summary>
    private void HoldIfSlow(string what)
    {
        if (_controls.SlowFocus is not { } delay) return;

        _log.Info($"Fake camera: the 'slow-focus' file is in its folder, so this {what} holds for {delay.TotalSeconds:0} s");
        Thread.Sleep(delay);
    }

    private void FailBurst(string code, bool retryable)
    {
        // Does nothing when no burst is running.
        if (_burst is not { } burst) return;
        _burst = null;
        BurstFailed?.Invoke(this, new CaptureFailedEvent
        {
            SessionId = burst.SessionId,
            Code = code,
            Retryable = retryable,
        });
    }

    /// <summary>
    /// The first value is the starting one and the rest are the allowed list; the starting value
    /// isn't checked against that list.
    /// </summary>
    private static CameraProperty Property(string name, string value, params string[] allowed) =>
        new() { Name = name, Value = value, Allowed = allowed };

    /// <summary>
    /// The rectangle is the centre minus half the spot size, clamped into the frame. Example at fit
    /// with the centre at (3000, 2000): the spot is 1200 × 800 and the rectangle starts at (2400,
    /// 1600).
    /// </summary>
    private EvfStateEvent EvfState()
    {
        var (width, height) = SpotSize();
        return new EvfStateEvent
        {
            Zoom = _zoom,
            RectX = Math.Clamp(_spotCenterX - width / 2, 0, CoordinateWidth - width),
            RectY = Math.Clamp(_spotCenterY - height / 2, 0, CoordinateHeight - height),
            RectWidth = width,
            RectHeight = height,
            CoordinateWidth = CoordinateWidth,
            CoordinateHeight = CoordinateHeight,
        };
    }

    /// <summary>
    /// The spot's size in camera coordinates: a fifth of the frame at fit and at 5×, a tenth at 10×.
    /// </summary>
    private (int Width, int Height) SpotSize()
    {
        // Integer division: at 1× the spot is the whole 6000 × 4000 frame, and at 10× it is 600 ×
        // 400.
        var zoom = _zoom == CameraIpc.EvfZoomFit ? FitSpotZoom : _zoom;
        return (CoordinateWidth / zoom, CoordinateHeight / zoom);
    }
}
