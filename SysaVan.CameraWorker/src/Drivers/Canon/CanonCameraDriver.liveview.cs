using SysaVan.CameraWorker.Drivers.Canon.Native;
using SysaVan.CameraWorker.Ipc;
using SysaVan.CameraWorker.LiveView;

namespace SysaVan.CameraWorker.Drivers.Canon;

// Live view, its focus box and the burst taken from it. Frames are fetched by the pump and go out
// through the same shared buffer the fake camera writes.
internal sealed partial class CanonCameraDriver
{
    public DriverResult<LiveViewStartedEvent> StartLiveView()
    {
        if (_connected is null) return DriverResult<LiveViewStartedEvent>.Fail("notConnected", "No camera connected");

        // Older bodies have no live view mode switch; only the output decides whether it started.
        SetUInt(EdsPropertyId.EvfMode, EdsValues.EvfModeOn);
        // A fresh start is at fit; a repeat start while running keeps the zoom.
        if (!_liveViewRunning) SetUInt(EdsPropertyId.EvfZoom, EdsValues.EvfZoomFit);
        var result = SetUInt(EdsPropertyId.EvfOutputDevice, LiveViewOutput);
        if (result != EdsResult.Ok) return Answer<LiveViewStartedEvent>(result, "Live view didn't start");

        // One writer for the driver's life, so the booth keeps reading the same buffer across stops and starts.
        _liveView ??= new LiveViewWriter(LiveViewBuffer.NewName(), LiveViewBuffer.DefaultCapacityBytes);
        _liveViewRunning = true;
        _nextFrameAt = _time.GetUtcNow();
        // The camera needs a moment before its first frame; the size is known once one came.
        var first = DownloadFrame();
        return DriverResult<LiveViewStartedEvent>.Success(new LiveViewStartedEvent
        {
            MmfName = _liveView.Name,
            Width = first?.Width ?? 0,
            Height = first?.Height ?? 0,
        });
    }

    public DriverResult StopLiveView()
    {
        FailBurst("liveViewOff", retryable: false);
        if (!_liveViewRunning) return DriverResult.Ok;
        _liveViewRunning = false;
        // The camera's own output comes back, the one it had before the connection.
        return Answer(SetUInt(EdsPropertyId.EvfOutputDevice, _evfOutputBefore), "Live view didn't stop");
    }

    public DriverResult Burst(string sessionId, int durationMs)
    {
        if (_connected is null) return NotConnected();
        if (!_liveViewRunning) return DriverResult.Fail("liveViewOff", "A burst records live view; start it first");
        if (_burst is not null) return DriverResult.Busy;

        _burst = new RunningBurst(sessionId, Path.Combine(_stagingFolder, sessionId), _time.GetUtcNow().AddMilliseconds(durationMs), durationMs);
        _nextFrameAt = _time.GetUtcNow();
        return DriverResult.Ok;
    }

    public DriverResult<EvfCapsEvent> GetEvfCaps()
    {
        if (_connected is null) return DriverResult<EvfCapsEvent>.Fail("notConnected", "No camera connected");
        var afMode = ReadUInt(EdsPropertyId.EvfAfMode, out var evfAf) == EdsResult.Ok ? (int?)evfAf : null;
        var manual = ReadUInt(EdsPropertyId.AfMode, out var af) == EdsResult.Ok ? af == EdsValues.AfModeManual : (bool?)null;
        return DriverResult<EvfCapsEvent>.Success(new EvfCapsEvent { ZoomSteps = _zoomSteps, AfMode = afMode, ManualFocus = manual });
    }

    public DriverResult<EvfStateEvent> SetEvfZoom(int zoom)
    {
        if (_connected is null) return DriverResult<EvfStateEvent>.Fail("notConnected", "No camera connected");
        if (!_zoomSteps.Contains(zoom))
            return DriverResult<EvfStateEvent>.Fail("invalidValue", $"{zoom} is not one of the camera's zoom steps");
        var set = SetUInt(EdsPropertyId.EvfZoom, (uint)zoom);
        return set == EdsResult.Ok ? GetEvfState() : Answer<EvfStateEvent>(set, "The camera didn't zoom");
    }

    public DriverResult<EvfStateEvent> SetEvfZoomPosition(int x, int y)
    {
        if (_connected is null) return DriverResult<EvfStateEvent>.Fail("notConnected", "No camera connected");
        var set = _sdk.SetPropertyData(ConnectedCamera, EdsPropertyId.EvfZoomPosition, 0, new EdsPoint(x, y).ToBytes());
        return set == EdsResult.Ok ? GetEvfState() : Answer<EvfStateEvent>(set, "The camera didn't move its zoom");
    }

    /// <summary>The state a fresh frame reports, so what the booth hears is what the camera did.</summary>
    public DriverResult<EvfStateEvent> GetEvfState()
    {
        if (_connected is null) return DriverResult<EvfStateEvent>.Fail("notConnected", "No camera connected");
        if (!_liveViewRunning) return DriverResult<EvfStateEvent>.Fail("liveViewOff", "The zoom is read from live view; start it first");
        DownloadFrame();
        return _evfState is { } state
            ? DriverResult<EvfStateEvent>.Success(state)
            : DriverResult<EvfStateEvent>.Busy();
    }

    /// <summary>The camera's current frame, published to the live view buffer, with the zoom it was taken at.</summary>
    private LiveViewFrame? DownloadFrame()
    {
        if (_sdk.CreateMemoryStream(0, out var stream) != EdsResult.Ok) return null;
        var image = EdsRef.None;
        try
        {
            var result = _sdk.CreateEvfImageRef(stream, out image);
            if (result == EdsResult.Ok) result = _sdk.DownloadEvfImage(ConnectedCamera, image);
            // Not ready is the camera between frames; only a lost camera matters here.
            if (result != EdsResult.Ok)
            {
                if (EdsErrors.Of(result).Outcome == EdsOutcome.Gone) _lost = true;
                return null;
            }

            _sdk.GetLength(stream, out var length);
            _sdk.GetPointer(stream, length, out var bytes);
            // The camera's buffer runs on past the picture's end.
            if (!JpegEnd.TryFind(bytes, out var end) || !JpegSize.TryRead(bytes, out var width, out var height)) return null;
            var jpeg = bytes[..end];
            _liveView?.TryWrite(jpeg, width, height);
            ReadEvfState(image);
            return new LiveViewFrame(_liveView?.FrameCount ?? 0, width, height, jpeg);
        }
        finally
        {
            _sdk.Release(image);
            _sdk.Release(stream);
        }
    }

    private void ReadEvfState(EdsRef image)
    {
        if (ReadUInt(image, EdsPropertyId.EvfZoom, out var zoom) != EdsResult.Ok
            || _sdk.GetPropertyData(image, EdsPropertyId.EvfZoomRect, 0, EdsRect.Bytes, out var rectBytes) != EdsResult.Ok
            || !EdsRect.TryRead(rectBytes, out var rect)
            || _sdk.GetPropertyData(image, EdsPropertyId.EvfCoordinateSystem, 0, EdsSize.Bytes, out var sizeBytes) != EdsResult.Ok
            || !EdsSize.TryRead(sizeBytes, out var coordinates))
            return;

        _evfState = new EvfStateEvent
        {
            Zoom = (int)zoom,
            RectX = rect.Point.X,
            RectY = rect.Point.Y,
            RectWidth = rect.Size.Width,
            RectHeight = rect.Size.Height,
            CoordinateWidth = coordinates.Width,
            CoordinateHeight = coordinates.Height,
        };
    }

    private void SaveBurstFrame(RunningBurst burst, LiveViewFrame frame)
    {
        var index = burst.Frames.Count + 1;
        var dest = Path.Combine(burst.Folder, $"{burst.SessionId}_burst_{index:D3}.jpg");
        try
        {
            Directory.CreateDirectory(burst.Folder);
            File.WriteAllBytes(dest, frame.Jpeg);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Error($"Canon camera: couldn't save frame {index} of the burst for {burst.SessionId}", ex);
            FailBurst("saveFailed", retryable: true);
            return;
        }

        if (index == 1) (burst.Width, burst.Height) = (frame.Width, frame.Height);
        burst.Frames.Add(dest);
    }

    private void FinishBurst(RunningBurst burst)
    {
        if (burst.Frames.Count == 0)
        {
            FailBurst("driverError", retryable: true);
            return;
        }

        _burst = null;
        BurstComplete?.Invoke(this, new BurstCompleteEvent
        {
            SessionId = burst.SessionId,
            Frames = burst.Frames,
            Fps = burst.Frames.Count * 1000.0 / burst.DurationMs,
            Width = burst.Width,
            Height = burst.Height,
        });
    }

    private void FailBurst(string code, bool retryable)
    {
        if (_burst is not { } burst) return;
        _burst = null;
        BurstFailed?.Invoke(this, new CaptureFailedEvent { SessionId = burst.SessionId, Code = code, Retryable = retryable });
    }

    /// <summary>A burst in progress: the live view frames it keeps until it ends.</summary>
    private sealed class RunningBurst(string sessionId, string folder, DateTimeOffset endsAt, int durationMs)
    {
        public string SessionId { get; } = sessionId;
        public string Folder { get; } = folder;
        public DateTimeOffset EndsAt { get; } = endsAt;
        public int DurationMs { get; } = durationMs;
        public int Width { get; set; }
        public int Height { get; set; }
        public List<string> Frames { get; } = [];
    }
}
