/*
 * Movie commands only record what was asked, and PumpMovie, run at the end of each Pump while
 * connected, does the work: it finishes a pending prepare, advances a recording, then reports the
 * movie state. A prepare must be finished by a pump, which sets the purpose, before Record is
 * accepted. EndMovie fails outstanding work, returns the camera to photos and owes a MovieEnded
 * event. The no-card and photo-dial control files decide the failures, and every clip is copied
 * from a resource built into the worker.
 */
using SysaVan.CameraWorker.Ipc;

namespace SysaVan.CameraWorker.Drivers.Fake;

// Movie recording. Everything here runs on the worker's one thread: the camera's own calls sit on it
// (the worker's main loop runs every command), and the work asked for is done by PumpMovie.
internal sealed partial class FakeCameraDriver
{
    public event EventHandler<MovieStateEvent>? MovieStateChanged;
    public event EventHandler<MovieReadyEvent>? MovieReady;
    public event EventHandler<RecordFailedEvent>? PrepareFailed;
    public event EventHandler<RecordStartedEvent>? RecordStarted;
    public event EventHandler<ClipReadyEvent>? ClipReady;
    public event EventHandler<RecordFailedEvent>? RecordFailed;
    public event EventHandler<MovieStateEvent>? MovieEnded;

    /// <summary>
    /// Whether the movie is prepared at high frame rate, for slow motion.
    /// </summary>
    internal bool HighFrameRate => _highFrameRate;

    /// <summary>
    /// Only one prepare or recording at a time: a recording in progress also blocks a new prepare.
    /// The values are copied with exact-match keys.
    /// </summary>
    public DriverResult PrepareMovie(string sessionId, string purpose, IReadOnlyDictionary<string, string> values)
    {
        if (!_connected) return DriverResult.Fail("notConnected", "No camera connected");
        if (_prepare is not null || _recording is not null) return DriverResult.Busy;

        _prepare = new PendingPrepare(sessionId, purpose, new Dictionary<string, string>(values, StringComparer.Ordinal));
        return DriverResult.Ok;
    }

    public DriverResult Record(string sessionId, int maxMs)
    {
        if (!_connected) return DriverResult.Fail("notConnected", "No camera connected");
        if (_recording is not null) return DriverResult.Busy;
        // The purpose is set only once a pump has finished a prepare, so a Record sent straight
        // after PrepareMovie, before any pump, fails unless an earlier prepare has already taken
        // effect.
        if (_purpose is not { } purpose) return DriverResult.Fail("notMovieMode", "Prepare the movie before recording");

        // The clip follows the prepared purpose, and maxMs is how long the recording runs before
        // it stops by itself.
        _recording = new Recording(sessionId, ClipFor(purpose), TimeSpan.FromMilliseconds(maxMs));
        return DriverResult.Ok;
    }

    public DriverResult StopRecord(string sessionId)
    {
        if (!_connected) return DriverResult.Fail("notConnected", "No camera connected");

        // A stop for a session that isn't on — nothing, an end, or an old one — stops nothing.
        if (_recording is { } recording && recording.SessionId == sessionId) recording.StopAsked = true;
        // Returns Ok whether or not anything was stopped.
        return DriverResult.Ok;
    }

    public DriverResult EndMovie()
    {
        if (!_connected) return DriverResult.Fail("notConnected", "No camera connected");

        // A pending prepare or recording fails as recordFailed, not retryable. The MovieEnded owed
        // here is raised on the next pump with the state after the change.
        FailMovie("recordFailed", retryable: false);
        PutBackForPhotos();
        _endsOwed++;
        return DriverResult.Ok;
    }

    private void PumpMovie()
    {
        if (!_connected) return;

        if (_prepare is { } prepare)
        {
            // Cleared before finishing, so a prepare is acted on only once.
            _prepare = null;
            FinishPrepare(prepare);
        }

        if (_recording is { } recording) PumpRecording(recording);

        // Whether it changed since the booth last heard it.
        var state = MovieState();
        // One MovieEnded per EndMovie call, all with the same state. Each updates the last sent
        // state, so that state isn't sent again as a change unless it is owed.
        while (_endsOwed > 0)
        {
            _lastMovieState = state;
            MovieEnded?.Invoke(this, state);
            _endsOwed--;
        }
        if (_movieStateOwed || state != _lastMovieState)
        {
            _movieStateOwed = false;
            _lastMovieState = state;
            MovieStateChanged?.Invoke(this, state);
        }
    }

    private void FinishPrepare(PendingPrepare prepare)
    {
        // The card is checked before the dial. InMovieMode requires the dial off the photo
        // position, so the second test fails exactly when the dial-photo control is present. Both
        // failures are not retryable.
        var state = MovieState();

        if (state.Card == "none")
        {
            _log.Warn($"Fake camera: the 'nocard' file is in its folder, so it has no card to film {prepare.SessionId} to");
            RaisePrepareFailed(prepare.SessionId, "noCard");
            return;
        }
        if (!state.CanSwitch && !state.InMovieMode)
        {
            _log.Warn($"Fake camera: the 'dial-photo' file is in its folder, so its dial is on a photo position and it can't film {prepare.SessionId}");
            RaisePrepareFailed(prepare.SessionId, "notMovieMode");
            return;
        }

        _inMovieMode = true;
        _purpose = prepare.Purpose;
        _highFrameRate = prepare.Purpose == "slowmo";
        MovieValues = prepare.Values;
        if (prepare.Values.Count > 0)
            _log.Info($"Fake camera: movie settings for {prepare.SessionId}: {string.Join(", ", prepare.Values.Select(v => $"{v.Key} {v.Value}"))}");

        // Reports the clip's own size and rate; slowmo gives 192 × 108 at 120 fps.
        var clip = ClipFor(prepare.Purpose);
        MovieReady?.Invoke(this, new MovieReadyEvent
        {
            SessionId = prepare.SessionId,
            Width = clip.Width,
            Height = clip.Height,
            Fps = clip.Fps,
        });
    }

    /// <summary>
    /// The first pump of a recording raises RecordStarted. Later pumps save the clip once a stop is
    /// asked for or Longest has passed: with maxMs 5000 started at t, the clip is saved on the
    /// first pump at or after t + 5 s.
    /// </summary>
    private void PumpRecording(Recording recording)
    {
        // A card gone mid-record takes the take with it.
        if (_controls.NoCard)
        {
            FailMovie("noCard", retryable: false);
            return;
        }

        var now = _time.GetUtcNow();
        if (recording.StartedAt is not { } startedAt)
        {
            startedAt = now;
            recording.StartedAt = now;
            RecordStarted?.Invoke(this, new RecordStartedEvent { SessionId = recording.SessionId });
        }

        if (!recording.StopAsked && now - startedAt < recording.Longest) return;

        // Cleared before saving, so a failed save leaves no recording behind.
        _recording = null;
        SaveClip(recording);
    }

    /// <summary>
    /// Whatever the length of the take, the same built-in clip is copied to
    /// staging/session/session_movie.mp4, and RecordedMs is the clip's filmed length. A missing
    /// resource counts as an I/O failure and becomes a retryable downloadFailed.
    /// </summary>
    private void SaveClip(Recording recording)
    {
        var folder = Path.Combine(_stagingFolder, recording.SessionId);
        var dest = Path.Combine(folder, $"{recording.SessionId}_movie.mp4");
        long bytes;

        try
        {
            using var source = typeof(FakeCameraDriver).Assembly.GetManifestResourceStream(ClipResourcePrefix + recording.Clip.Name)
                ?? throw new IOException($"The fake clip '{recording.Clip.Name}' isn't in the worker");
            Directory.CreateDirectory(folder);
            // The file is closed before its length is read.
            using (var written = File.Create(dest)) source.CopyTo(written);
            bytes = new FileInfo(dest).Length;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Error($"Fake camera: couldn't save the clip of {recording.SessionId}", ex);
            RecordFailed?.Invoke(this, new RecordFailedEvent
            {
                SessionId = recording.SessionId,
                Code = "downloadFailed",
                Retryable = true,
            });
            return;
        }

        ClipReady?.Invoke(this, new ClipReadyEvent
        {
            SessionId = recording.SessionId,
            Path = dest,
            Bytes = bytes,
            RecordedMs = recording.Clip.FilmedMs,
        });
    }

    /// <summary>
    /// Fails a pending prepare and a recording alike with the same code and retry flag.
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

    /// <summary>
    /// Clears only the mode; pending prepares and recordings are left to FailMovie.
    /// </summary>
    private void PutBackForPhotos()
    {
        _purpose = null;
        _inMovieMode = false;
        _highFrameRate = false;
        MovieValues = NoMovieValues;
    }

    /// <summary>
    /// Without a card, free space is reported as null rather than a number.
    /// </summary>
    private MovieStateEvent MovieState()
    {
        var hasCard = !_controls.NoCard;
        var onMovies = !_controls.DialPhoto;
        return new MovieStateEvent
        {
            CanRecord = true,
            CanSwitch = onMovies,
            InMovieMode = onMovies && _inMovieMode,
            Card = hasCard ? "ok" : "none",
            CardFreeBytes = hasCard ? CardFreeBytes : null,
            SlowmoFps = SlowmoFps,

            // A fake clip is already at its own speed.
            SlowmoBakedIn = true,
        };
    }

    /// <summary>
    /// Any purpose other than slowmo or boomerang films the 30 fps video clip.
    /// </summary>
    private static FakeClip ClipFor(string purpose) => purpose switch
    {
        "slowmo" => SlowmoClip,
        "boomerang" => BoomerangClip,
        _ => VideoClip,
    };
}
