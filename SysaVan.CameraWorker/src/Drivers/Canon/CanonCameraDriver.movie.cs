/*
 * Carries out the booth's movie orders on the camera. PrepareMovie, Record, StopRecord and
 * EndMovie only check the state and record the order. PumpMovie, called with the current time,
 * does the slow work and raises the events. A take runs in order: prepare, then MovieReady sets
 * the purpose, then Record, then RecordStarted on the next pump. The take stops when asked or at
 * its longest, then SaveClip downloads the new card item and raises ClipReady. EndMovie fails
 * whatever is pending, puts the camera back for photos and owes MovieEnded. The fields hold that
 * state between calls and pumps.
 */
using SysaVan.CameraWorker.Drivers.Canon.Native;
using SysaVan.CameraWorker.Ipc;

namespace SysaVan.CameraWorker.Drivers.Canon;

// Movie recording. The calls only take the order; the pump does the work and raises what follows,
// after the call has answered, so the booth's command id is already known to the worker by then.
internal sealed partial class CanonCameraDriver
{
    /// <summary>How long a stopped recording waits for the camera to hand over its clip.</summary>
    private static readonly TimeSpan _clipTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// This is a prepare taken but not yet carried out by the pump.
    /// </summary>
    private PendingPrepare? _prepare;
    /// <summary>
    /// This is the take in progress. It is cleared once it fails or its clip is handled.
    /// </summary>
    private Recording? _recording;
    /// <summary>
    /// It is set only once a prepare has finished. Record needs it.
    /// </summary>
    private string? _purpose;
    /// <summary>
    /// It records whether high frame rate was turned on, so that it is turned off again on the way
    /// back to photos.
    /// </summary>
    private bool _highFrameRate;
    /// <summary>
    /// This counts the EndMovie calls whose MovieEnded has not yet been raised.
    /// </summary>
    private int _endsOwed;
    private bool _movieStateOwed;

    public event EventHandler<MovieStateEvent>? MovieStateChanged;
    public event EventHandler<MovieReadyEvent>? MovieReady;
    public event EventHandler<RecordFailedEvent>? PrepareFailed;
    public event EventHandler<RecordStartedEvent>? RecordStarted;
    public event EventHandler<ClipReadyEvent>? ClipReady;
    public event EventHandler<RecordFailedEvent>? RecordFailed;
    public event EventHandler<MovieStateEvent>? MovieEnded;

    public DriverResult PrepareMovie(string sessionId, string purpose, IReadOnlyDictionary<string, string> values)
    {
        if (_connected is null) return NotConnected();
        // Only one prepare or take may be in progress at a time.
        if (_prepare is not null || _recording is not null) return DriverResult.Busy;
        // The values are copied with an ordinal comparer, so later changes to the caller's
        // dictionary don't reach the prepare.
        _prepare = new PendingPrepare(sessionId, purpose, new Dictionary<string, string>(values, StringComparer.Ordinal));
        return DriverResult.Ok;
    }

    public DriverResult Record(string sessionId, int maxMs)
    {
        if (_connected is null) return NotConnected();
        if (_recording is not null) return DriverResult.Busy;
        if (_purpose is null) return DriverResult.Fail("notMovieMode", "Prepare the movie before recording");

        // Recording starts on the camera now. The start time and RecordStarted come on the next
        // pump.
        var started = SetUInt(EdsPropertyId.Record, EdsValues.RecordStart);
        if (started != EdsResult.Ok) return Answer(started, "The camera didn't start recording");
        // A maxMs of 15000 gives a longest take of 15 seconds.
        _recording = new Recording(sessionId, TimeSpan.FromMilliseconds(maxMs));
        return DriverResult.Ok;
    }

    public DriverResult StopRecord(string sessionId)
    {
        if (_connected is null) return NotConnected();
        // A stop for a session that isn't recording stops nothing.
        if (_recording is { } recording && recording.SessionId == sessionId) recording.StopAsked = true;
        return DriverResult.Ok;
    }

    public DriverResult EndMovie()
    {
        if (_connected is null) return NotConnected();
        // Any pending prepare or take fails as recordFailed and cannot be retried.
        FailMovie("recordFailed", retryable: false);
        // The movie switch is turned off if a prepare finished or the camera still reads as being
        // in movie mode.
        if (_purpose is not null || InMovieMode()) SwitchMovie(on: false);
        PutBackForPhotos();
        // Ends are counted, so two EndMovie calls before a pump raise MovieEnded twice.
        _endsOwed++;
        return DriverResult.Ok;
    }

    private void PumpMovie(DateTimeOffset now)
    {
        if (_prepare is { } prepare)
        {
            // The prepare is cleared before it runs, so each one is carried out only once.
            _prepare = null;
            FinishPrepare(prepare);
        }
        if (_recording is { } recording) PumpRecording(recording, now);

        // The movie state is read from the camera only when something is owed.
        if (_endsOwed == 0 && !_movieStateOwed) return;
        // One read serves every event raised on this pump.
        var state = MovieState();
        for (; _endsOwed > 0; _endsOwed--) MovieEnded?.Invoke(this, state);
        // An end tells the booth the state too.
        if (_movieStateOwed) MovieStateChanged?.Invoke(this, state);
        _movieStateOwed = false;
    }

    private void FinishPrepare(PendingPrepare prepare)
    {
        // Only a false answer about the card fails the prepare.
        if (CardIn(_sdk, ConnectedCamera) == false)
        {
            RaisePrepareFailed(prepare.SessionId, "noCard");
            return;
        }
        // A listed body is switched by the worker; any other has to be on movies by its own dial.
        if (!InMovieMode() && SwitchMovie(on: true) != EdsResult.Ok)
        {
            _log.Warn($"Canon camera: {_model} couldn't switch to movies for {prepare.SessionId}; its dial is on a photo position");
            RaisePrepareFailed(prepare.SessionId, "notMovieMode");
            return;
        }

        // A movie is recorded to the card, and downloaded from there once it's stopped.
        SetUInt(EdsPropertyId.SaveTo, EdsValues.SaveToCamera);
        // High frame rate is used only for slow motion, and only if the camera accepts the
        // setting.
        _highFrameRate = prepare.Purpose == MoviePurposes.Slowmo
            && SetUInt(EdsPropertyId.MovieHighFrameRate, EdsValues.HighFrameRateOn) == EdsResult.Ok;
        // When no size fits, the camera's movie setting is left as it is and MovieReady reports 0
        // × 0 at 0 fps.
        var size = CanonMovieSizes.Pick(prepare.Purpose, MovieCodes());
        if (size is { } picked) SetUInt(EdsPropertyId.MovieParam, picked.Code);
        // The booth's extra settings are applied one by one. One that fails is logged, and the
        // prepare still succeeds.
        foreach (var (name, value) in prepare.Values)
        {
            var set = SetProperty(name, value);
            if (!set.IsOk) _log.Warn($"Canon camera: movie setting {name} {value} didn't take ({set.Code})");
        }

        _purpose = prepare.Purpose;
        // The booth also gets the new movie state at the end of this pump.
        _movieStateOwed = true;
        MovieReady?.Invoke(this, new MovieReadyEvent
        {
            SessionId = prepare.SessionId,
            Width = size?.Width ?? 0,
            Height = size?.Height ?? 0,
            Fps = size?.Fps ?? 0,
        });
    }

    private void PumpRecording(Recording recording, DateTimeOffset now)
    {
        // The first pump after Record stamps the start, so recorded times use the pump's clock.
        if (recording.StartedAt is not { } startedAt)
        {
            recording.StartedAt = startedAt = now;
            RecordStarted?.Invoke(this, new RecordStartedEvent { SessionId = recording.SessionId });
        }

        // After a stop, the take only waits for its clip. If more than 60 seconds pass, it fails
        // as downloadFailed, which can be retried.
        if (recording.StoppedAt is { } stoppedAt)
        {
            // The clip comes as a new item on the card; one that never comes fails the take.
            if (now - stoppedAt > _clipTimeout) FailMovie("downloadFailed", retryable: true);
            return;
        }
        // Recording goes on until a stop is asked or Longest has passed. With 15 seconds it stops
        // at the first pump at or after start plus 15 seconds.
        if (!recording.StopAsked && now - startedAt < recording.Longest) return;

        // The stop time is set before the command, so the stop is sent only once even if it fails.
        recording.StoppedAt = now;
        var stopped = SetUInt(EdsPropertyId.Record, EdsValues.RecordStop);
        if (stopped != EdsResult.Ok)
        {
            _log.Warn($"Canon camera: recording {recording.SessionId} didn't stop ({EdsErrors.Name(stopped)})");
            FailMovie("recordFailed", retryable: false);
        }
    }

    private void SaveClip(EdsRef item)
    {
        // Only a take that has both started and stopped accepts an item. Otherwise the item is
        // ignored.
        if (_recording is not { StoppedAt: { } stoppedAt, StartedAt: { } startedAt } recording) return;
        // The take is cleared before the download, so the clip timeout cannot fail it as well.
        _recording = null;

        _sdk.GetDirectoryItemInfo(item, out var info);
        var extension = Path.GetExtension(info.FileName).ToLowerInvariant();
        // For session s1 and a camera file CLIP.MOV, this gives <staging>/s1/s1_movie.mov. A file
        // with no extension gets .mp4.
        var dest = Path.Combine(_stagingFolder, recording.SessionId, $"{recording.SessionId}_movie{(extension.Length > 0 ? extension : ".mp4")}");
        if (!Download(item, info.Size, dest, $"the clip of {recording.SessionId}"))
        {
            RecordFailed?.Invoke(this, new RecordFailedEvent { SessionId = recording.SessionId, Code = "downloadFailed", Retryable = true });
            return;
        }
        ClipReady?.Invoke(this, new ClipReadyEvent
        {
            SessionId = recording.SessionId,
            Path = dest,
            Bytes = new FileInfo(dest).Length,
            RecordedMs = (int)(stoppedAt - startedAt).TotalMilliseconds,
        });
    }

    /// <summary>
    /// Both a pending prepare and a take are failed. Each is cleared before its event is raised.
    /// </summary>
    private void FailMovie(string code, bool retryable)
    {
        if (_prepare is { } prepare)
        {
            _prepare = null;
            RaisePrepareFailed(prepare.SessionId, code, retryable);
        }
        if (_recording is { } recording)
        {
            _recording = null;
            RecordFailed?.Invoke(this, new RecordFailedEvent { SessionId = recording.SessionId, Code = code, Retryable = retryable });
        }
    }

    private void RaisePrepareFailed(string sessionId, string code, bool retryable = false) =>
        PrepareFailed?.Invoke(this, new RecordFailedEvent { SessionId = sessionId, Code = code, Retryable = retryable });

    private void PutBackForPhotos()
    {
        // The camera settings are restored only if a camera is connected and a prepare had
        // finished.
        if (_connected is not null && _purpose is not null)
        {
            SetUInt(EdsPropertyId.SaveTo, EdsValues.SaveToHost);
            if (_highFrameRate) SetUInt(EdsPropertyId.MovieHighFrameRate, EdsValues.HighFrameRateOff);
        }
        // The flags are reset even when the camera could not be told.
        _highFrameRate = false;
        _purpose = null;
    }

    /// <summary>Listed bodies switch with the movie switch command; the others through their fixed movie setting.</summary>
    private EdsResult SwitchMovie(bool on) => CanonMovieSwitch.Listed(_model)
        ? _sdk.SendCommand(ConnectedCamera, on ? EdsCommand.MovieSelectSwOn : EdsCommand.MovieSelectSwOff, 0)
        : SetUInt(EdsPropertyId.FixedMovie, on ? EdsValues.MovieModeOn : 0);

    /// <summary>
    /// The camera counts as in movie mode if either its AE mode reads movie or its fixed movie
    /// setting reads on.
    /// </summary>
    private bool InMovieMode() =>
        (ReadUInt(EdsPropertyId.AeMode, out var mode) == EdsResult.Ok && mode == EdsValues.AeModeMovie)
        || (ReadUInt(EdsPropertyId.FixedMovie, out var fixedMovie) == EdsResult.Ok && fixedMovie == EdsValues.MovieModeOn);

    private IEnumerable<uint> MovieCodes() => Desc(EdsPropertyId.MovieParam).Select(code => (uint)code);

    private MovieStateEvent MovieState()
    {
        // A card reported as present gives Ok, or Full when its free space is 0. Anything else
        // gives None, with no free bytes.
        var card = Card(_sdk, ConnectedCamera, out var free);
        var codes = MovieCodes().ToArray();
        var slowmoFps = CanonMovieSizes.SlowmoFps(codes);
        return new MovieStateEvent
        {
            CanRecord = CanonMovieSizes.Pick(MoviePurposes.Video, codes) is not null,
            CanSwitch = CanonMovieSwitch.Listed(_model) || ReadUInt(EdsPropertyId.FixedMovie, out _) == EdsResult.Ok,
            InMovieMode = InMovieMode(),
            Card = card != true ? MovieCards.None : free == 0 ? MovieCards.Full : MovieCards.Ok,
            CardFreeBytes = card == true ? (long)free : null,
            SlowmoFps = slowmoFps,
            // A high frame rate clip is written to play slowed down already.
            SlowmoBakedIn = slowmoFps >= 120,
        };
    }

    private sealed record PendingPrepare(string SessionId, string Purpose, IReadOnlyDictionary<string, string> Values);

    /// <summary>
    /// The pump changes the timestamps and the stop flag in place. StartedAt and StoppedAt stay
    /// null until the pump sets them.
    /// </summary>
    private sealed class Recording(string sessionId, TimeSpan longest)
    {
        public string SessionId { get; } = sessionId;
        public TimeSpan Longest { get; } = longest;
        public DateTimeOffset? StartedAt { get; set; }
        public DateTimeOffset? StoppedAt { get; set; }
        public bool StopAsked { get; set; }
    }
}
