using SysaVan.CameraWorker.Drivers.Canon.Native;
using SysaVan.CameraWorker.Ipc;
using SysaVan.CameraWorker.LiveView;

namespace SysaVan.CameraWorker.Drivers.Canon;

/// <summary>
/// A Canon camera through the EDSDK. Every call, and the pump that delivers the SDK's own events,
/// runs on the worker's one SDK thread; what follows from a call is raised from <see cref="Pump"/>,
/// after the call has answered, the way the fake camera does it.
/// </summary>
internal sealed partial class CanonCameraDriver : ICameraDriver
{
    /// <summary>
    /// How long a shot waits for its file before it fails: under the booth's own 30 s wait, so the
    /// booth hears the driver's failure rather than its own timeout.
    /// </summary>
    public static readonly TimeSpan ShotTimeout = TimeSpan.FromSeconds(20);

    /// <summary>About 30 live view frames a second, which is also the burst rate.</summary>
    private static readonly TimeSpan _liveViewInterval = TimeSpan.FromMilliseconds(33);

    private static readonly IReadOnlyList<int> _zoomSteps = [1, 5, 10];

    /// <summary>The limited properties the driver uses, each with the key that enables it.</summary>
    private static readonly (EdsPropertyId Property, int Key)[] _limited =
    [
        (EdsPropertyId.AutoPowerOff, EdsValues.AutoPowerOffKey),
        (EdsPropertyId.FixedMovie, EdsValues.FixedMovieKey),
        (EdsPropertyId.MovieParam, EdsValues.MovieParamKey),
        (EdsPropertyId.MovieHighFrameRate, EdsValues.HighFrameRateKey),
    ];

    private readonly IEdsdk _sdk;
    private readonly string _stagingFolder;
    private readonly TimeProvider _time;
    private readonly WorkerLog _log;
    private readonly Queue<PendingShot> _shots = [];

    private bool _sdkStarted;
    private string? _cameraId;
    private string _model = string.Empty;
    private ConnectedEvent? _connected;
    /// <summary>Set when a call finds the camera gone; the next pump lets it go and tells the booth.</summary>
    private bool _lost;
    private bool _warnedNotJpeg;
    private uint _evfOutputBefore;
    private uint? _autoPowerOffBefore;

    private LiveViewWriter? _liveView;
    private bool _liveViewRunning;
    private DateTimeOffset _nextFrameAt;
    private EvfStateEvent? _evfState;
    private RunningBurst? _burst;

    public CanonCameraDriver(IEdsdk sdk, string stagingFolder, TimeProvider time, WorkerLog log)
    {
        _sdk = sdk;
        _stagingFolder = stagingFolder;
        _time = time;
        _log = log;
    }

#pragma warning disable CS0067 // in the contract; a Canon connection is answered by Connect itself, as the fake's is
    public event EventHandler<ConnectedEvent>? Connected;
#pragma warning restore CS0067
    public event EventHandler<DisconnectedEvent>? Disconnected;
    public event EventHandler<ShutterPressedEvent>? ShutterPressed;
    public event EventHandler<CaptureCompleteEvent>? Captured;
    public event EventHandler<CaptureFailedEvent>? CaptureFailed;
    public event EventHandler<BurstCompleteEvent>? BurstComplete;
    public event EventHandler<CaptureFailedEvent>? BurstFailed;
    public event EventHandler<WarningEvent>? Warning;

    /// <summary>The open camera, or none; the probe reads the camera beside the driver through it.</summary>
    public EdsRef ConnectedCamera { get; private set; }

    /// <summary>Where the next live view start sends its picture: <see cref="EdsValues.EvfOutputPc"/> or the small one.</summary>
    public uint LiveViewOutput { get; set; } = EdsValues.EvfOutputPc;

    /// <summary>The model as the booth names it: what the body reports, without the maker's name in front.</summary>
    public static string ModelName(string model)
    {
        var name = model.Trim();
        return name.StartsWith("Canon ", StringComparison.OrdinalIgnoreCase) ? name["Canon ".Length..].Trim() : name;
    }

    /// <summary>Whether the camera has a card in; null when it can't be told.</summary>
    public static bool? CardIn(IEdsdk sdk, EdsRef camera) => Card(sdk, camera, out _);

    public void Pump()
    {
        if (_connected is null) return;

        // The SDK delivers its object, property and state events from inside this call.
        if (EdsErrors.Of(_sdk.GetEvent()).Outcome == EdsOutcome.Gone) _lost = true;
        if (_lost)
        {
            LoseCamera();
            return;
        }

        var now = _time.GetUtcNow();
        if (_liveViewRunning && now >= _nextFrameAt)
        {
            _nextFrameAt = now + _liveViewInterval;
            if (DownloadFrame() is { } frame && _burst is { } burst) SaveBurstFrame(burst, frame);
        }
        if (_burst is { } running && now >= running.EndsAt) FinishBurst(running);

        // A shot whose file never came is answered, so the booth isn't left waiting.
        while (_shots.TryPeek(out var shot) && now - shot.ShutterAt > ShotTimeout)
        {
            _shots.Dequeue();
            _log.Warn($"Canon camera: shot {shot.ShotIndex} of {shot.SessionId} sent no file in {ShotTimeout.TotalSeconds:0} s");
            RaiseCaptureFailed(shot, "driverError", retryable: true);
        }

        PumpMovie(now);
    }

    public DriverResult<IReadOnlyList<CameraInfo>> ListCameras()
    {
        var cameras = new List<CameraInfo>();
        var result = EachCamera((camera, info) =>
        {
            cameras.Add(new CameraInfo { Id = info.PortName, Model = ModelName(info.Description) });
            return false;
        }, out _);
        return result == EdsResult.Ok
            ? DriverResult<IReadOnlyList<CameraInfo>>.Success(cameras)
            : Answer<IReadOnlyList<CameraInfo>>(result, "The camera list didn't load");
    }

    public DriverResult<ConnectedEvent> Connect(string? cameraId)
    {
        if (_connected is not null)
        {
            // The same camera again answers as it did; another one takes this one's place.
            if (cameraId is null || cameraId == _cameraId) return DriverResult<ConnectedEvent>.Success(_connected);
            Disconnect();
        }

        var listed = EachCamera((_, info) => cameraId is null || info.PortName == cameraId, out var found);
        if (listed != EdsResult.Ok) return Answer<ConnectedEvent>(listed, "The camera list didn't load");
        if (found.Camera.IsNone) return DriverResult<ConnectedEvent>.Fail("noCamera", "No camera found");

        var camera = found.Camera;
        // The limited properties answer only once enabled, and only when enabled before the session opens.
        foreach (var (property, key) in _limited)
            _sdk.SetPropertyData(camera, EdsPropertyId.EnableLimited, key, EdsBytes.Of((uint)property));
        var opened = _sdk.OpenSession(camera);
        if (opened != EdsResult.Ok)
        {
            _sdk.Release(camera);
            return Answer<ConnectedEvent>(opened, "The camera's session didn't open");
        }

        ConnectedCamera = camera;
        _cameraId = found.Info.PortName;
        _sdk.SetObjectEventHandler(camera, OnObjectEvent);
        _sdk.SetPropertyEventHandler(camera, OnPropertyEvent);
        _sdk.SetCameraStateEventHandler(camera, OnStateEvent);

        // Photos come to this PC, and the camera is told there is room here, or it won't shoot.
        SetUInt(EdsPropertyId.SaveTo, EdsValues.SaveToHost);
        _sdk.SetCapacity(camera, EdsValues.HostFreeClusters, EdsValues.HostBytesPerSector, reset: true);
        ReadUInt(EdsPropertyId.EvfOutputDevice, out _evfOutputBefore);
        // A booth stands for hours: the camera doesn't power off while connected, and gets its own setting back after.
        _autoPowerOffBefore = ReadUInt(EdsPropertyId.AutoPowerOff, out var powerOff) == EdsResult.Ok ? powerOff : null;
        if (_autoPowerOffBefore is not null) SetUInt(EdsPropertyId.AutoPowerOff, EdsValues.AutoPowerOffNever);

        _model = ModelName(ReadText(EdsPropertyId.ProductName) ?? found.Info.Description);
        ReadUInt(EdsPropertyId.BatteryLevel, out var battery);
        _warnedNotJpeg = false;
        _lost = false;
        _movieStateOwed = true;
        _connected = new ConnectedEvent
        {
            Model = _model,
            Serial = ReadText(EdsPropertyId.BodyId) ?? string.Empty,
            Battery = battery is EdsValues.BatteryOnMains or EdsValues.BatteryUnknown or > 100 ? null : (int)battery,
            Firmware = ReadText(EdsPropertyId.FirmwareVersion) ?? string.Empty,
            Capabilities = new CameraCapabilities
            {
                LiveView = true,
                PreTrigger = true,
                Burst = true,
                Movie = CanonMovieSizes.Pick(MoviePurposes.Video, MovieCodes()) is not null,
                Properties = CanonProperties.All.Select(p => p.Name).ToArray(),
            },
        };
        _log.Info($"Canon camera: connected {_model} on {_cameraId}");
        return DriverResult<ConnectedEvent>.Success(_connected);
    }

    public DriverResult Disconnect()
    {
        if (_connected is null) return DriverResult.Ok;

        // Anything still waiting on the camera gets its failure now, as the booth expects one answer each.
        StopLiveView();
        FailShots("notConnected");
        FailMovie("notConnected", retryable: true);
        if (_autoPowerOffBefore is { } powerOff) SetUInt(EdsPropertyId.AutoPowerOff, powerOff);
        CloseCamera();
        return DriverResult.Ok;
    }

    public DriverResult Focus()
    {
        if (_connected is null) return NotConnected();
        // Half way and back, the way a finger would.
        var pressed = _sdk.SendCommand(ConnectedCamera, EdsCommand.PressShutterButton, (int)EdsShutterButton.Halfway);
        _sdk.SendCommand(ConnectedCamera, EdsCommand.PressShutterButton, (int)EdsShutterButton.Off);
        return Answer(pressed, "The camera didn't focus");
    }

    public DriverResult Capture(string sessionId, int shotIndex, int preTriggerMs)
    {
        if (_connected is null) return NotConnected();

        var pressedAt = _time.GetUtcNow();
        var pressed = _sdk.SendCommand(ConnectedCamera, EdsCommand.PressShutterButton, (int)EdsShutterButton.Completely);
        if (pressed != EdsResult.Ok) return Answer(pressed, "The camera didn't shoot");
        _sdk.SendCommand(ConnectedCamera, EdsCommand.PressShutterButton, (int)EdsShutterButton.Off);

        // The file arrives later, through the SDK's transfer request, in the order the shots were taken.
        _shots.Enqueue(new PendingShot(sessionId, shotIndex, pressedAt));
        ShutterPressed?.Invoke(this, new ShutterPressedEvent
        {
            SessionId = sessionId,
            ShotIndex = shotIndex,
            FiresAt = pressedAt.AddMilliseconds(preTriggerMs),
        });
        return DriverResult.Ok;
    }

    public DriverResult<IReadOnlyList<CameraProperty>> GetProperties()
    {
        if (_connected is null) return DriverResult<IReadOnlyList<CameraProperty>>.Fail("notConnected", "No camera connected");

        var properties = new List<CameraProperty>();
        foreach (var property in CanonProperties.All)
        {
            var read = ReadUInt(property.ReadFrom, out var code);
            var verdict = EdsErrors.Of(read);
            // A property this body doesn't have is left out; a busy or lost camera answers for the whole list.
            if (verdict.Outcome is EdsOutcome.Busy or EdsOutcome.NotReady or EdsOutcome.Gone)
                return Answer<IReadOnlyList<CameraProperty>>(read, "The camera's settings didn't read");
            if (read != EdsResult.Ok) continue;
            properties.Add(new CameraProperty
            {
                Name = property.Name,
                Value = property.Text(code),
                Allowed = property.Allowed(Desc(property.SetOn)),
            });
        }
        return DriverResult<IReadOnlyList<CameraProperty>>.Success(properties);
    }

    public DriverResult SetProperty(string name, string value)
    {
        if (_connected is null) return NotConnected();
        var property = CanonProperties.All.FirstOrDefault(p => p.Name == name);
        if (property is null) return DriverResult.Fail("unknownProperty", $"No property '{name}'");
        if (!property.TryCode(value, Desc(property.SetOn), out var code))
            return DriverResult.Fail("invalidValue", $"'{value}' is not allowed for '{name}'");
        return Answer(SetUInt(property.SetOn, code), $"The camera didn't take {name} {value}");
    }

    public void Dispose()
    {
        Disconnect();
        _liveView?.Dispose();
        _liveView = null;
        if (_sdkStarted) _sdk.TerminateSdk();
        _sdkStarted = false;
    }

    /// <summary>Walks the SDK's camera list until <paramref name="pick"/> takes one, which the caller then owns.</summary>
    private EdsResult EachCamera(Func<EdsRef, EdsDeviceInfo, bool> pick, out (EdsRef Camera, EdsDeviceInfo Info) found)
    {
        found = (EdsRef.None, EdsDeviceInfo.None);
        if (!_sdkStarted)
        {
            var started = _sdk.InitializeSdk();
            if (started != EdsResult.Ok) return started;
            _sdkStarted = true;
        }

        var result = _sdk.GetCameraList(out var list);
        if (result != EdsResult.Ok) return result;
        try
        {
            result = _sdk.GetChildCount(list, out var count);
            for (var i = 0; result == EdsResult.Ok && i < count; i++)
            {
                result = _sdk.GetChildAtIndex(list, i, out var camera);
                if (result != EdsResult.Ok) break;
                if (_sdk.GetDeviceInfo(camera, out var info) == EdsResult.Ok && pick(camera, info))
                {
                    found = (camera, info);
                    break;
                }
                _sdk.Release(camera);
            }
            return result;
        }
        finally { _sdk.Release(list); }
    }

    private void OnObjectEvent(EdsObjectEvent what, EdsRef item)
    {
        try
        {
            if (what == EdsObjectEvent.RequestTransfer) SaveShot(item);
            else if (what == EdsObjectEvent.DirItemCreated) SaveClip(item);
        }
        finally { _sdk.Release(item); }
    }

    private void OnPropertyEvent(EdsPropertyEvent what, EdsPropertyId property, uint parameter)
    {
        // A turn of the dial or a movie switch changes what the booth may film.
        if (property is EdsPropertyId.AeMode or EdsPropertyId.FixedMovie) _movieStateOwed = true;
    }

    private void OnStateEvent(EdsStateEvent what, uint data)
    {
        switch (what)
        {
            case EdsStateEvent.Shutdown:
                _lost = true;
                break;
            case EdsStateEvent.WillSoonShutDown:
                _sdk.SendCommand(ConnectedCamera, EdsCommand.ExtendShutDownTimer, 0);
                break;
            case EdsStateEvent.CaptureError when _shots.TryDequeue(out var shot):
                // The shot the camera couldn't take is the oldest one still waiting; its code is the camera's reason.
                var verdict = EdsErrors.Of((EdsResult)data);
                _log.Warn($"Canon camera: shot {shot.ShotIndex} of {shot.SessionId} failed ({EdsErrors.Name((EdsResult)data)})");
                RaiseCaptureFailed(shot, verdict.Code ?? "driverError",
                    verdict.Outcome is EdsOutcome.Busy or EdsOutcome.NotReady or EdsOutcome.Gone);
                break;
        }
    }

    private void SaveShot(EdsRef item)
    {
        _sdk.GetDirectoryItemInfo(item, out var info);
        // A RAW file isn't a photo the booth can use; with RAW+JPEG the JPEG follows it.
        if (CanonPhotoFile.NotAJpeg(info.FileName) is { } extension)
        {
            _sdk.DownloadComplete(item);
            if (_warnedNotJpeg) return;
            _warnedNotJpeg = true;
            _log.Warn($"Canon camera: it sent a {extension} file, which isn't a JPEG; skipped");
            Warning?.Invoke(this, new WarningEvent
            {
                Code = "unsupported",
                Message = $"The camera saves {extension} files. Set its image quality to a JPEG.",
            });
            return;
        }
        if (!_shots.TryDequeue(out var shot))
        {
            _log.Warn($"Canon camera: {info.FileName} arrived with no shot waiting for it; dropped");
            _sdk.DownloadComplete(item);
            return;
        }

        var dest = Path.Combine(_stagingFolder, $"{shot.SessionId}_{shot.ShotIndex:D2}.jpg");
        if (!Download(item, info.Size, dest, $"shot {shot.ShotIndex} of {shot.SessionId}"))
        {
            RaiseCaptureFailed(shot, "saveFailed", retryable: true);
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

    /// <summary>The item's bytes into a file at <paramref name="dest"/>; false, logged, where that failed.</summary>
    private bool Download(EdsRef item, ulong size, string dest, string what)
    {
        var stream = EdsRef.None;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            var result = _sdk.CreateFileStream(dest, out stream);
            if (result == EdsResult.Ok) result = _sdk.Download(item, size, stream);
            if (result == EdsResult.Ok) result = _sdk.DownloadComplete(item);
            if (result == EdsResult.Ok) return true;
            if (EdsErrors.Of(result).Outcome == EdsOutcome.Gone) _lost = true;
            _log.Warn($"Canon camera: couldn't download {what} ({EdsErrors.Name(result)})");
            return false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Error($"Canon camera: couldn't save {what}", ex);
            return false;
        }
        finally { _sdk.Release(stream); }
    }

    private void LoseCamera()
    {
        _log.Warn("Canon camera: the camera went away; the booth reconnects once it's back");
        _liveViewRunning = false;
        FailBurst("notConnected", retryable: true);
        FailShots("notConnected");
        FailMovie("notConnected", retryable: true);
        CloseCamera();
        Disconnected?.Invoke(this, new DisconnectedEvent { Reason = "unplugged" });
    }

    private void CloseCamera()
    {
        PutBackForPhotos();
        _liveViewRunning = false;
        var camera = ConnectedCamera;
        _sdk.SetObjectEventHandler(camera, null);
        _sdk.SetPropertyEventHandler(camera, null);
        _sdk.SetCameraStateEventHandler(camera, null);
        _sdk.CloseSession(camera);
        _sdk.Release(camera);
        ConnectedCamera = EdsRef.None;
        _connected = null;
        _evfState = null;
    }

    private void FailShots(string code)
    {
        while (_shots.TryDequeue(out var shot)) RaiseCaptureFailed(shot, code, retryable: true);
    }

    private void RaiseCaptureFailed(PendingShot shot, string code, bool retryable) =>
        CaptureFailed?.Invoke(this, new CaptureFailedEvent
        {
            SessionId = shot.SessionId,
            ShotIndex = shot.ShotIndex,
            Code = code,
            Retryable = retryable,
        });

    /// <summary>
    /// An SDK result as the driver's answer: busy and not ready are Busy, so the SDK thread sends the
    /// call again; a camera found gone is let go on the next pump.
    /// </summary>
    private DriverResult Answer(EdsResult result, string what)
    {
        var verdict = EdsErrors.Of(result);
        if (verdict.Outcome == EdsOutcome.Ok) return DriverResult.Ok;
        if (verdict.Outcome is EdsOutcome.Busy or EdsOutcome.NotReady) return DriverResult.Busy;
        if (verdict.Outcome == EdsOutcome.Gone && _connected is not null) _lost = true;
        return DriverResult.Fail(verdict.Code, $"{what} ({EdsErrors.Name(result)})");
    }

    private DriverResult<T> Answer<T>(EdsResult result, string what)
    {
        var answer = Answer(result, what);
        return answer.IsBusy ? DriverResult<T>.Busy() : DriverResult<T>.Fail(answer.Code, answer.Message);
    }

    private static DriverResult NotConnected() => DriverResult.Fail("notConnected", "No camera connected");

    private static bool? Card(IEdsdk sdk, EdsRef camera, out ulong freeBytes)
    {
        freeBytes = 0;
        if (camera.IsNone || sdk.GetChildCount(camera, out var count) != EdsResult.Ok) return null;
        var card = false;
        for (var i = 0; i < count; i++)
        {
            if (sdk.GetChildAtIndex(camera, i, out var volume) != EdsResult.Ok) return null;
            if (sdk.GetVolumeInfo(volume, out var info) == EdsResult.Ok && info.StorageType != EdsValues.StorageNone)
            {
                card = true;
                freeBytes += info.FreeBytes;
            }
            sdk.Release(volume);
        }
        return card;
    }

    private EdsResult ReadUInt(EdsPropertyId property, out uint value) => ReadUInt(ConnectedCamera, property, out value);

    private EdsResult ReadUInt(EdsRef reference, EdsPropertyId property, out uint value)
    {
        value = 0;
        var result = _sdk.GetPropertyData(reference, property, 0, sizeof(uint), out var data);
        if (result == EdsResult.Ok) EdsBytes.TryUInt32(data, out value);
        return result;
    }

    private string? ReadText(EdsPropertyId property)
    {
        if (_sdk.GetPropertySize(ConnectedCamera, property, 0, out _, out var size) != EdsResult.Ok) return null;
        return _sdk.GetPropertyData(ConnectedCamera, property, 0, size, out var data) == EdsResult.Ok ? EdsBytes.Text(data) : null;
    }

    private EdsResult SetUInt(EdsPropertyId property, uint value) =>
        _sdk.SetPropertyData(ConnectedCamera, property, 0, EdsBytes.Of(value));

    /// <summary>The codes the camera will take for a property now; none where it won't say.</summary>
    private IReadOnlyList<int> Desc(EdsPropertyId property) =>
        _sdk.GetPropertyDesc(ConnectedCamera, property, out var desc) == EdsResult.Ok ? desc.Values : [];

    /// <summary>One shot taken, waiting for the camera to send its file.</summary>
    private sealed record PendingShot(string SessionId, int ShotIndex, DateTimeOffset ShutterAt);
}
