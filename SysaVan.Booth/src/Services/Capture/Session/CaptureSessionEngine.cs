/*
 * Follows a studio flow's sessions and drives the camera, the take outputs and the session records
 * for each one. The flow runner's Changed event is the entry point. Each new flow session gets a
 * Run and a sessions row. Entering the take-photos step queues a shoot, which waits for the camera
 * semaphore, takes each shot as a still, a burst or a filmed clip, and rides out camera drops. A
 * numbered take then makes its outputs on a background task, review exits in the flow keep or
 * reject that take, and the session's end keeps what is pending and writes the log and the row's
 * finish. Shared state sits behind _gate, database writes run in a per-run ordered queue, and
 * screens read progress from State and the Changed event.
 */
using System.Data.Common;
using System.IO;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services.Capture.AiPrint;
using SysaVan.Booth.Services.Capture.Flow;
using SysaVan.Booth.Services.Capture.Studio;
using SysaVan.Booth.Services.Compositing;
using SysaVan.Booth.Services.Imaging;

namespace SysaVan.Booth.Services.Capture.Session;

/// <summary>
/// The guest's part of session capture. Follows the studio flow, takes each session's photos,
/// boomerangs and filmed clips one at a time on the camera, makes the take's outputs, and records
/// the session's row and log. Keep and Retake from the review decide what happens to a take.
/// </summary>
public sealed partial class CaptureSessionEngine : IDisposable
{
    /// <summary>
    /// How long a boomerang burst records; also the per-second unit of a filmed clip's length.
    /// </summary>
    public const int BoomerangBurstMs = 1000;

    /// <summary>How long a filmed boomerang records.</summary>
    public const int FilmedBoomerangMs = 1500;

    private const int MaxFrames = 99;

    // The two make_singles values that make singles; any other value makes none.
    private const string SinglesPlain = "plain";
    private const string SinglesOverlay = "overlay";

    /// <summary>
    /// The least time the Processing screen stays up when a take's outputs finish early;
    /// ProcessAsync pauses for the rest.
    /// </summary>
    public static readonly TimeSpan ProcessingLeast = TimeSpan.FromMilliseconds(1500);
    /// <summary>
    /// The longest ProcessAsync waits for a take's outputs before the flow moves on without them.
    /// </summary>
    public static readonly TimeSpan ProcessingMost = TimeSpan.FromSeconds(12);
    /// <summary>
    /// Added to the Quick View's own seconds to give the whole window length.
    /// </summary>
    public static readonly TimeSpan InputGate = TimeSpan.FromMilliseconds(700);
    /// <summary>
    /// The longest a run waits for a lost camera, counted from the first moment it was seen lost
    /// (Run.LostSince), not from the latest drop.
    /// </summary>
    public static readonly TimeSpan CameraLostWait = TimeSpan.FromSeconds(60);
    /// <summary>
    /// How long a stoppable recording must run before StopRecording accepts the guest's stop.
    /// </summary>
    public static readonly TimeSpan DoneAfter = TimeSpan.FromSeconds(5);

    private readonly FlowRunner _runner;
    private readonly ICameraControl _camera;
    private readonly ICaptureOutputWriter _outputs;
    private readonly ICaptureSessionRepository _sessions;
    private readonly IBoomerangComposer _boomerangs;
    private readonly CaptureStaging _staging;
    private readonly ICaptureAiPrintRepository _aiPrints;
    private readonly TimeProvider _time;
    private readonly ILogger<CaptureSessionEngine> _log;
    private readonly ISettingsStore? _settings;
    private readonly IVideoClipComposer? _clips;

    /// <summary>
    /// Guards _setup, _run, _state, _ignored, _disposed and the Run fields that the camera and flow
    /// handlers touch; events are raised only after it is released.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// A single slot that shooting, preparing the camera to film and putting the camera back for
    /// photos each hold, so only one of them talks to the camera at a time.
    /// </summary>
    private readonly SemaphoreSlim _cameraTurn = new(1, 1);

    private CaptureEventSetup? _setup;
    private Run? _run;
    private CaptureEngineState _state = CaptureEngineState.Idle;
    /// <summary>
    /// The combination of every queued work item, so tests and callers can await quiescence; it
    /// never faults because RunQueuedAsync swallows errors.
    /// </summary>
    private Task _settled = Task.CompletedTask;
    /// <summary>
    /// The id of the last session that got no Run, so its warning is logged once and not on every
    /// flow change.
    /// </summary>
    private string? _ignored;
    private bool _disposed;

    public CaptureSessionEngine(
        FlowRunner runner,
        ICameraControl camera,
        ICaptureOutputWriter outputs,
        ICaptureSessionRepository sessions,
        IBoomerangComposer boomerangs,
        CaptureStaging staging,
        ICaptureAiPrintRepository aiPrints,
        TimeProvider time,
        ILogger<CaptureSessionEngine> log,
        ISettingsStore? settings = null,
        IVideoClipComposer? clips = null)
    {
        _runner = runner;
        _camera = camera;
        _outputs = outputs;
        _sessions = sessions;
        _boomerangs = boomerangs;
        _staging = staging;
        _aiPrints = aiPrints;
        _time = time;
        _log = log;
        _settings = settings;
        _clips = clips;

        // Dispose removes these same four handlers, so the engine stops reacting to the runner and
        // camera once it is disposed.
        _runner.Changed += OnFlowChanged;
        _camera.StatusChanged += OnCameraStatusChanged;
        _camera.ShutterFires += OnShutterFires;
        _camera.RecordingStarted += OnRecordingStarted;
    }

    /// <summary>The guest's part changed; the state read is new.</summary>
    public event EventHandler? Changed;

    /// <summary>A session is over and its row and log are written.</summary>
    public event EventHandler? SessionEnded;

    public CaptureEngineState State
    {
        get { lock (_gate) { return _state; } }
    }

    /// <summary>The camera modes the screens' action buttons must match.</summary>
    public CameraModes CanRun
    {
        get
        {
            bool videoClips;
            // Only the setup read needs _gate; the camera status is read outside it, so the two
            // values can come from slightly different moments.
            lock (_gate) videoClips = _setup?.Capture.VideoClips ?? false;
            return CameraModeRules.For(_camera.Status, videoClips);
        }
    }

    /// <summary>
    /// Every turn queued so far. Never faults; a failing turn is logged and the queue moves on.
    /// </summary>
    internal Task Settled
    {
        get { lock (_gate) { return _settled; } }
    }

    /// <summary>
    /// The event this capture uploads into and its capture plan. Set before the flow starts.
    /// </summary>
    public void SetEvent(CaptureEventSetup setup)
    {
        // A null setup is accepted and clears the event; after that BeginLocked finds no setup and
        // each new session is sent back to Start.
        if (setup is not null)
        {
            ArgumentException.ThrowIfNullOrEmpty(setup.EventId);
            ArgumentException.ThrowIfNullOrEmpty(setup.WatchFolder);
            ArgumentNullException.ThrowIfNull(setup.Capture);
        }

        lock (_gate) _setup = setup;
    }

    /// <summary>
    /// Retake during Quick View: asks the runner to retake the open photo's shot. False when there
    /// is no open Quick View or the runner refuses the retake.
    /// </summary>
    public bool RetakeQuickView()
    {
        Run run;
        QuickViewWindow view;
        lock (_gate)
        {
            // Only a run with an open Quick View can retake; the run and window are captured under
            // the lock so the rest of the method works on a stable pair.
            if (_disposed || _run is not { QuickView: { } current } candidate) return false;
            run = candidate;
            view = current;

            // Claimed: the window's own wait no longer ends it.
            run.QuickView = null;
        }

        // Called outside _gate. If QuickViewAsync's wait elapses meanwhile, it finds the window
        // claimed (QuickView no longer points to it) and waits on Decision for this answer.
        var moved = _runner.Retake(run.TakePhotos.Id, view.Shot);
        if (!moved)
        {
            lock (_gate)
            {
                // Refused: the window goes back only if QuickViewAsync is still waiting on it and
                // the run is still current; otherwise Decision resolves false so the waiting
                // QuickViewAsync returns false.
                if (!view.Ended && ReferenceEquals(_run, run))
                {
                    // The window still stands; a retake later needs it.
                    run.QuickView = view;
                    return false;
                }
            }
        }
        // Tells QuickViewAsync the outcome; true means the runner moved to the retake.
        view.Decision.TrySetResult(moved);
        return moved;
    }

    /// <summary>
    /// Finished sessions on <paramref name="eventId"/> started on today's calendar day, in the
    /// booth's time zone. 0 when the database can't be read.
    /// </summary>
    public int SessionsToday(string eventId)
    {
        ArgumentException.ThrowIfNullOrEmpty(eventId);

        // The local calendar day is taken from the booth's zone, then each end gets its own UTC
        // offset. Example: at 23:30 UTC in a UTC+2 zone it is 01:30 locally, so the range is that
        // local day's midnight to the next, with each midnight's own offset so a daylight-saving
        // change day still spans its real length.
        var zone = _time.LocalTimeZone;
        var day = TimeZoneInfo.ConvertTime(_time.GetUtcNow(), zone).Date;
        var tomorrow = day.AddDays(1);
        try
        {
            return _sessions.CountFinished(
                eventId,
                new DateTimeOffset(day, zone.GetUtcOffset(day)),
                new DateTimeOffset(tomorrow, zone.GetUtcOffset(tomorrow)));
        }
        catch (DbException exception)
        {
            _log.LogWarning(exception, "Capture: couldn't count today's sessions of event {EventId}", eventId);
            return 0;
        }
    }

    public void Dispose()
    {
        // Only the first call does anything; the flag is set under the lock so a concurrent
        // handler sees the engine as disposed.
        Run? run;
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            run = _run;
        }

        _runner.Changed -= OnFlowChanged;
        _camera.StatusChanged -= OnCameraStatusChanged;
        _camera.ShutterFires -= OnShutterFires;
        _camera.RecordingStarted -= OnRecordingStarted;
        // Cancelling the run's shooting token stops a shoot or camera prepare that is waiting or
        // running; work already queued still runs to its end.
        run?.Shooting.Cancel();
    }

    /// <summary>
    /// LINQ First throws when the preset's flow has no take_photos step, and BeginLocked calls this
    /// for every new session.
    /// </summary>
    private static StudioFlowStep TakePhotosOf(StudioPreset preset) =>
        preset.Flow.Steps.First(flowStep => flowStep.Kind == "take_photos");

    // ------------------------------------------------------------------ camera

    // While a run is on the camera: Ready again releases a session waiting for its camera; any
    // other state starts the lost clock if it isn't running yet.
    private void OnCameraStatusChanged(object? sender, EventArgs e)
    {
        // The status is read before the lock, and only Ready counts as back; every other state
        // counts as lost.
        var ready = _camera.Status.State == CameraState.Ready;
        TaskCompletionSource? back = null;
        lock (_gate)
        {
            // Only while ShootAllAsync has marked the run OnCamera; status changes between shoots
            // are ignored here.
            if (_disposed || _run is not { OnCamera: true } run) return;
            if (ready)
            {
                back = run.CameraBack;
                run.CameraBack = null;
            }
            else
            {
                // ??= keeps the first loss time, so repeated drops don't restart the
                // CameraLostWait clock.
                run.LostSince ??= _time.GetUtcNow();
            }
        }

        // Completed outside the lock; the source runs its continuations asynchronously, so the
        // waiting shoot doesn't resume on this event thread.
        back?.TrySetResult();
    }

    // ------------------------------------------------------------------ follow the flow

    private void OnFlowChanged(object? sender, FlowChangedEventArgs e)
    {
        bool changed;
        // Changed is raised only when FollowLocked reports a state change, and always after the
        // lock is released.
        lock (_gate) changed = !_disposed && FollowLocked(e.Ended);
        if (changed) RaiseChanged();
    }

    private bool FollowLocked(FlowSession? ended)
    {
        var step = _runner.Step;
        // When the flow reports an ended session, that session is followed rather than whatever
        // the runner now holds.
        var session = ended ?? _runner.Session;
        if (session is null) return false;

        var endedPrevious = false;
        var run = _run;
        // A run exists for another session id, or none exists: either the watched session has
        // already gone, or a new one has started.
        if (run is null || !string.Equals(run.Id, session.Id, StringComparison.Ordinal))
        {
            // An end for a session this engine doesn't hold (already ended, or never begun) is
            // ignored.
            if (ended is not null) return false; // the one this engine watched already ended
            if (run is not null)
            {
                // A new session started without the old one's end being seen: end the old
                // one first.
                _log.LogWarning(
                    "Capture: session {SessionId} ended unseen; ending it as {NextId} starts",
                    run.Id, session.Id);
                // The old run is ended with the last session state it saw, so its log and row
                // close before the new run's work.
                EndLocked(run, run.Last);
                endedPrevious = true;
            }

            run = BeginLocked(session);
            if (run is null)
            {
                // Nothing to take the photos with, and the flow is already taking them: hand the
                // session back to the start.
                if (step is { Kind: "take_photos" } stranded)
                {
                    // Queued with no run, so it doesn't wait behind any session's queue. Zero
                    // photos tells the runner there is nothing to go on with.
                    Enqueue(null, "send the session back to Start", () =>
                    {
                        _runner.CameraLost(stranded.Id, 0);
                        return Task.CompletedTask;
                    });
                }

                return endedPrevious;
            }
        }

        // Choices are followed before filming because FollowFilmingLocked reads run.Mode, which
        // FollowChoicesLocked sets; reviews come after, so any keep or reject is queued before an
        // end in the same change.
        FollowAiStyleLocked(run, session);
        FollowChoicesLocked(run, session);
        FollowAiVideoLocked(run, session);
        FollowAiConsentLocked(run, session);
        FollowFilmingLocked(run, session);
        FollowReviewLocked(run, session);

        if (ended is not null)
        {
            // The end is queued after every follow above, so it runs after their row writes and
            // any keep or reject.
            EndLocked(run, ended);
            return true;
        }

        // Enter Take photos. A repeat entry of the step starts a new visit with the shots as they
        // stand now.
        if (step is { Kind: "take_photos" } && session.Steps.Count != run.Visit)
        {
            run.Visit = session.Steps.Count;
            // The shots and look are copied now because the queued shoot runs later, when the
            // session may have moved on.
            var shotsToTake = session.ShotsToTake;
            var look = session.Look;
            Enqueue(run, "shoot", () => ShootInTurnAsync(run, shotsToTake, look));
        }

        return endedPrevious;
    }

    private Run? BeginLocked(FlowSession session)
    {
        var setup = _setup;
        // Without an event setup or a flow design preset the session can't be captured;
        // FollowLocked then sends it back from Take photos.
        if (setup is null || _runner.Design?.Preset is not { } preset)
        {
            if (!string.Equals(_ignored, session.Id, StringComparison.Ordinal))
            {
                _ignored = session.Id;
                _log.LogWarning(
                    "Capture: session {SessionId} started with no capture event set; it goes back to Start from Take photos",
                    session.Id);
            }

            return null;
        }

        // The new run becomes current at once, so handlers and Publish calls from here on target
        // it.
        var run = new Run(session, setup, preset, TakePhotosOf(preset));
        _run = run;

        // The work queue is what the sessions row waits behind: the end's log must not be written
        // before the start's row exists.
        var mode = run.Mode;
        // Mode and AI style are copied now; the later Follow calls queue their own writes behind
        // this one when they change.
        var aiStyle = run.AiStyle;
        Enqueue(run, "record the session's start", () =>
        {
            _sessions.Begin(
                run.Id, setup.EventId, mode,
                run.Output.OriginalsFolder,
                run.Output.StartedAt,
                aiStyle);
            // Set only after Begin returns; if Begin throws, the queue logs it and SaveRowAgain
            // writes the row again later.
            run.RowSaved = true;
            return Task.CompletedTask;
        });
        return run;
    }

    private void FollowAiStyleLocked(Run run, FlowSession session)
    {
        // A write is queued only when the style actually changes, so repeated flow changes don't
        // rewrite the row.
        if (string.Equals(run.AiStyle, session.AiStyle, StringComparison.Ordinal)) return;
        run.AiStyle = session.AiStyle;
        var style = session.AiStyle;
        Enqueue(run, "record the session's AI style", () =>
        {
            // Unproven until the write lands.
            run.AiStyleSaved = false;
            _sessions.SetAiStyle(run.Id, style);
            // The flag turns true only once the write returns; a throw leaves it false for
            // SaveRowAgain to see.
            run.AiStyleSaved = true;
            return Task.CompletedTask;
        });
    }

    private void FollowAiVideoLocked(Run run, FlowSession session)
    {
        // Like the AI style: queued only on a change, with the saved flag cleared for the write's
        // duration.
        if (string.Equals(run.AiVideo, session.AiVideo, StringComparison.Ordinal)) return;
        run.AiVideo = session.AiVideo;
        var video = session.AiVideo;
        Enqueue(run, "record the session's AI video", () =>
        {
            run.AiVideoSaved = false;
            _sessions.SetAiVideo(run.Id, video);
            run.AiVideoSaved = true;
            return Task.CompletedTask;
        });
    }

    private void FollowAiConsentLocked(Run run, FlowSession session)
    {
        // The consent is compared as its JSON text, so any change inside the record counts and a
        // null record is written as null.
        var record = session.AiConsent?.ToJson();
        if (string.Equals(run.AiConsent, record, StringComparison.Ordinal)) return;
        run.AiConsent = record;
        Enqueue(run, "record the guest's AI choice", () =>
        {
            run.AiConsentSaved = false;
            _sessions.SetAiConsent(run.Id, record);
            run.AiConsentSaved = true;
            return Task.CompletedTask;
        });
    }

    private void FollowChoicesLocked(Run run, FlowSession session)
    {
        // Nothing to follow until the guest's choices are there.
        if (session.Choices is null) return;

        // The print choice is copied on every change with no database write; MakeAsync reads it
        // when composing the print.
        run.PrintId = session.PrintId;

        // Only a change of mode is written; the mode also decides Films, Boomerang and the take's
        // outputs.
        if (string.Equals(run.Mode, session.Mode, StringComparison.Ordinal)) return;
        run.Mode = session.Mode;
        var mode = session.Mode;

        Enqueue(run, "record the session's mode", () =>
        {
            run.ModeSaved = false;
            _sessions.SetMode(run.Id, mode);
            run.ModeSaved = true;
            return Task.CompletedTask;
        });
    }

    private void FollowReviewLocked(Run run, FlowSession session)
    {
        // Only step entries added since the last follow are read, so each review exit queues its
        // keep or reject once.
        for (var index = run.StepsSeen; index < session.Steps.Count; index++)
        {
            var entry = session.Steps[index];
            if (entry.Kind != "review") continue;
            switch (entry.Exit)
            {
                // A timeout on the review counts as keep. The camera is put back for photos before
                // the keep is queued.
                case CaptureStepExit.Keep or CaptureStepExit.Timeout:
                    EndMovieLocked(run);
                    Enqueue(run, "keep the take", () => KeepAsync(run));
                    break;
                case CaptureStepExit.Retake:
                    Enqueue(run, "reject the take", () => RejectAsync(run));
                    break;
            }
        }

        // StepsSeen never moves backwards, so a session reporting fewer entries isn't read again
        // from an earlier index.
        if (session.Steps.Count >= run.StepsSeen)
        {
            run.StepsSeen = session.Steps.Count;
            run.Last = session;
        }
    }

    private void EndLocked(Run run, FlowSession ended)
    {
        // The run is unhooked first, so later Publish calls for it change nothing.
        if (ReferenceEquals(_run, run)) _run = null;
        // An open Quick View resolves false so QuickViewAsync stops waiting.
        run.QuickView?.Decision.TrySetResult(false);
        run.QuickView = null;
        _state = CaptureEngineState.Idle;
        // Cancelling stops a shoot still waiting for its camera turn or in progress.
        run.Shooting.Cancel();
        EndMovieLocked(run);
        // Queued behind the run's other work, so the end sees the row written and any keep or
        // reject done.
        Enqueue(run, "end the session", () => EndAsync(run, ended));
    }

    // ------------------------------------------------------------------ one shot

    // The camera serves one thing at a time: shooting waits for the camera's turn, and releases it
    // before the take is kept.
    private async Task ShootInTurnAsync(Run run, IReadOnlyList<int> shots, string? look)
    {
        try
        {
            // Waiting for the turn honours the run's token, so an ended session doesn't take the
            // camera afterwards.
            await _cameraTurn.WaitAsync(run.Shooting.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return; // cancelled while waiting for the turn
        }

        bool keeps;
        try
        {
            keeps = await ShootAsync(run, shots, look).ConfigureAwait(false);
        }
        finally
        {
            // The turn is released before the keep, so filming or camera reset work queued for the
            // camera can start while the take is kept.
            _cameraTurn.Release();
        }

        if (keeps) await KeepAsync(run).ConfigureAwait(false);
    }

    private async Task<bool> ShootAsync(Run run, IReadOnlyList<int> shots, string? look)
    {
        var ct = run.Shooting.Token;
        // The look chosen at the step's entry is stored for composing and for the session log.
        run.Look = look;
        try
        {
            // A run that loses its camera for good finishes with the photos it has.
            if (!await ShootAllAsync(run, shots, ct).ConfigureAwait(false))
            {
                return await FinishShortAsync(run, ct).ConfigureAwait(false);
            }

            await ProcessAsync(run, ct).ConfigureAwait(false);

            // The take step is finished with the "default" outcome; whether the flow moved
            // decides, with the next step's kind, whether to keep now.
            var moved = _runner.Next(run.TakePhotos.Id, "default");
            return KeepsAtOnce(run, moved, "default");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // An ended run keeps nothing here; EndAsync decides what happens to a pending take.
            return false;
        }
        catch (Exception exception) when (!ct.IsCancellationRequested)
        {
            // The flow goes on with the photos that were made.
            _log.LogError(exception,
                "Capture: session {SessionId}'s Processing failed; the flow goes on with the photos it has",
                run.Id);
            int count;
            lock (_gate) count = run.Frames.Count;
            // Processing failed, so the flow is told the camera is lost with the photo count so
            // far; the take is kept at once only when there is at least one photo.
            var moved = _runner.CameraLost(run.TakePhotos.Id, count);
            return count > 0 && KeepsAtOnce(run, moved, "camera_lost");
        }
        finally
        {
            // Always clears the activity; Publish ignores it if the run is no longer current.
            Publish(run, CaptureActivity.None, null, null);
        }
    }

    /// <summary>
    /// Every shot, with recovery: a lost camera is waited for, and the shot is taken again once it
    /// is back. False when the run has to end — the shot failed, or waiting for the camera ran out.
    /// </summary>
    private async Task<bool> ShootAllAsync(Run run, IReadOnlyList<int> shots, CancellationToken ct)
    {
        // Marks the run on the camera so status changes start the lost clock or release a waiting
        // shot.
        lock (_gate) run.OnCamera = true;
        try
        {
            // Camera settings are loaded once per shoot and passed to every shot; without a store
            // the defaults apply.
            var cameras = _settings is null
                ? CameraSettings.Defaults
                : (await _settings.LoadAsync(ct).ConfigureAwait(false)).Camera;
            foreach (var shot in shots)
            {
                while (true)
                {
                    // A filmed mode records a clip; a boomerang without video clips takes a stills
                    // burst; every other mode takes a still.
                    var outcome = Films(run)
                        ? await FilmOneAsync(run, shot, cameras, ct).ConfigureAwait(false)
                        : run.Boomerang
                            ? await BurstOneAsync(run, shot, cameras, ct).ConfigureAwait(false)
                            : await ShootOneAsync(run, shot, cameras, ct).ConfigureAwait(false);
                    // Taken moves on to the next shot; otherwise the same shot is tried again only
                    // after the camera comes back.
                    if (outcome == ShotOutcome.Taken) break;

                    // Failed ends the run at once. Lost waits for the camera, and a wait that runs
                    // out also ends the run with the photos it has.
                    if (outcome == ShotOutcome.Failed ||
                        !(outcome == ShotOutcome.Lost &&
                          await WaitForCameraAsync(run, shot, ct).ConfigureAwait(false)))
                    {
                        return false;
                    }

                    _log.LogInformation("Capture: the camera is back; session {SessionId} takes photo {Shot}",
                        run.Id, shot);
                }
            }

            return true;
        }
        catch (Exception exception) when (!ct.IsCancellationRequested)
        {
            _log.LogError(exception, "Capture: session {SessionId}'s photos stopped on an error", run.Id);
            return false;
        }
        finally
        {
            // The camera flags are cleared whatever happened, so status changes after the shoot
            // don't start a lost clock.
            lock (_gate)
            {
                run.OnCamera = false;
                run.LostSince = null;
                run.CameraBack = null;
                run.Focusing = false;
            }
        }
    }

    /// <summary>
    /// A boomerang shot: the camera records a short burst at the countdown's zero, and the burst's
    /// frames are kept, turned for the camera's mount, and stored on the shot's slot.
    /// </summary>
    private async Task<ShotOutcome> BurstOneAsync(
        Run run, int shot, CameraSettings cameras, CancellationToken ct)
    {
        // A camera that isn't ready counts as lost, so ShootAllAsync waits for it.
        if (_camera.Status is not { State: CameraState.Ready, Camera: { } camera })
        {
            return ShotOutcome.Lost;
        }

        // The per-model profile gives the focus choice, the mount and the live-view brightening
        // used below.
        var profile = cameras.For(camera.Model);

        // A model that can't burst can't take a boomerang at all.
        if (!camera.Capabilities.Burst)
        {
            _log.LogWarning(
                "Capture: session {SessionId} takes a boomerang, and the camera ({Model}) can't record one",
                run.Id, camera.Model);
            return ShotOutcome.Failed;
        }

        // Live view is started before the countdown so it shows while the guest counts down.
        _camera.StartLiveView();
        // No early margin, so this waits the full countdown; with FocusBeforeShot the camera
        // focuses as it starts.
        var zero = await CountdownAsync(
            run, shot, TimeSpan.Zero, profile.FocusBeforeShot, ct).ConfigureAwait(false);
        // Fills in FiresAt from the countdown's zero unless the shutter event has already set it.
        FiresAtZero(run, zero);
        var requestedAt = _time.GetUtcNow();
        var burst = await _camera.BurstAsync(run.Id, BoomerangBurstMs, ct).ConfigureAwait(false);
        // No frames means the burst failed; Missed decides from the code and the retry flag
        // whether to wait or fail.
        if (burst.Frames is not { } frames)
        {
            _log.LogWarning("Capture: the boomerang of session {SessionId} failed ({Code})",
                run.Id, burst.Code);
            return Missed(run, burst.Code, burst.Retryable);
        }

        IReadOnlyList<string> kept;
        try
        {
            // The burst's frames are copied into the session's output; a file or argument error
            // fails the shot.
            kept = await _outputs.KeepBurstAsync(run.Output, frames, ct).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                              or ArgumentException)
        {
            _log.LogError(exception,
                "Capture: couldn't keep the boomerang's burst of session {SessionId}", run.Id);
            return ShotOutcome.Failed;
        }

        var mount = profile.Mount;
        // Each kept frame is turned for the mount one by one; MountAsync never fails the shot.
        foreach (var keptFrame in kept) await MountAsync(run, keptFrame, mount, ct).ConfigureAwait(false);

        // The session's log names the camera.
        run.CameraModel = camera.Model;

        // The frame's name for the shot timing is its folder's name, falling back to the first
        // kept path.
        var frame = Path.GetFileName(Path.GetDirectoryName(kept[0])) ?? kept[0];
        var timing = new CaptureShotTiming(
            shot, frame, requestedAt, null, _time.GetUtcNow());
        lock (_gate)
        {
            // The shot's slot is replaced, so a retaken shot keeps only its newest frames. The
            // first kept frame stands as the shot's photo.
            run.Frames[shot] = new ShotFrame(shot, kept[0], timing, new BurstFrames(kept, burst.Fps, profile.BrightenLiveView));
            run.LostSince = null;
            run.Focusing = false;
        }

        return ShotOutcome.Taken;
    }

    /// <summary>
    /// Turns one file upright for the camera's mount by stamping its orientation. Never faults the
    /// shot: the file keeps its photo either way.
    /// </summary>
    private async Task MountAsync(Run run, string path, string mount, CancellationToken ct)
    {
        // A mount with no turn leaves the file as the camera made it.
        if (CameraMounts.TurnOf(mount) == 0) return;

        try
        {
            // Only the orientation tag is stamped; the pixels are left as they are.
            await JpegOrientation.StampAsync(path, CameraMounts.ExifOf(mount), ct).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                              or InvalidDataException)
        {
            _log.LogWarning(exception,
                "Capture: couldn't turn {File} of session {SessionId} for the camera's mount; it stays as the camera made it",
                Path.GetFileName(path), run.Id);
        }
    }

    /// <summary>
    /// Waits out the countdown, <paramref name="early"/> short of its zero, and returns the instant
    /// its number reaches zero. When <paramref name="focus"/> is set, the camera focuses as the
    /// countdown starts.
    /// </summary>
    private async Task<DateTimeOffset> CountdownAsync(
        Run run, int shot, TimeSpan early, bool focus, CancellationToken ct)
    {
        // Example: 3 countdown seconds with early 500 ms waits 2.5 s but returns a zero 3 s after
        // the start; when early is the whole countdown or more, there is no wait.
        var delay = TimeSpan.FromSeconds(run.Settings.CountdownSeconds);
        var zero = _time.GetUtcNow() + delay;
        var countdown = Task.Delay(delay > early ? delay - early : TimeSpan.Zero, _time, ct);
        // The screen gets the countdown with its zero before focusing, so the numbers start at
        // once.
        Publish(run, CaptureActivity.Countdown, shot, zero);
        if (focus) _camera.Focus();
        await countdown.ConfigureAwait(false);
        return zero;
    }

    private ShotOutcome Missed(Run run, string? code, bool retryable)
    {
        // A failed focus is shown to the guest.
        lock (_gate) run.Focusing = code == "focusFailed";

        // Only a retryable miss or a camera that isn't ready is worth waiting for; anything else
        // fails the shot.
        return retryable || _camera.Status.State != CameraState.Ready
            ? ShotOutcome.Lost
            : ShotOutcome.Failed;
    }

    private async Task<bool> WaitForCameraAsync(Run run, int shot, CancellationToken ct)
    {
        // Continuations run asynchronously so the status handler that completes this doesn't run
        // the shoot inline.
        var back = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        DateTimeOffset limit;
        TimeSpan wait;
        Task horizon;
        lock (_gate)
        {
            // The clock keeps an earlier loss time, so repeated waits in one shoot share the one
            // CameraLostWait limit.
            run.LostSince ??= _time.GetUtcNow();
            limit = run.LostSince.Value + CameraLostWait;
            // Set under the lock, so a Ready status from here on completes this wait.
            run.CameraBack = back;
        }

        // Example: a camera lost 40 s ago leaves a 20 s wait; one lost 60 s or more ago ends the
        // run at once.
        wait = limit - _time.GetUtcNow();
        if (wait <= TimeSpan.Zero)
        {
            _log.LogWarning("Capture: session {SessionId}'s camera is still lost after {Seconds} s",
                run.Id, CameraLostWait.TotalSeconds);
            return false;
        }
        // The camera may have come back before CameraBack was set, which the handler would have
        // missed.
        if (_camera.Status.State == CameraState.Ready) return true;

        horizon = Task.Delay(wait, _time, ct);
        Publish(run, CaptureActivity.Reconnecting, shot, limit);
        _log.LogWarning("Capture: session {SessionId} waits for its camera before photo {Shot}",
            run.Id, shot);
        // Whichever comes first: the camera back, or the limit.
        await Task.WhenAny(back.Task, horizon).ConfigureAwait(false);
        // A cancelled delay completes WhenAny without throwing, so cancellation is checked here.
        ct.ThrowIfCancellationRequested();
        if (back.Task.IsCompleted) return true;

        _log.LogWarning("Capture: session {SessionId}'s camera is still lost after {Seconds} s",
            run.Id, CameraLostWait.TotalSeconds);
        return false;
    }

    private async Task<bool> QuickViewAsync(Run run, int shot, CancellationToken ct)
    {
        // The input gate plus the Quick View's own seconds; a Retake from the screen comes in
        // through the window.
        var wait = InputGate + TimeSpan.FromSeconds(run.Settings.QuickViewSeconds);
        var view = new QuickViewWindow(shot);
        var elapsed = Task.Delay(wait, _time, ct);
        bool ours;
        lock (_gate)
        {
            // Only the current run opens a window; a stale run just waits the time out and returns
            // false.
            ours = ReferenceEquals(_run, run);
            if (ours)
            {
                run.QuickView = view;
                _state = StateLocked(run, CaptureActivity.QuickView, shot, _time.GetUtcNow() + wait);
            }
        }

        if (ours) RaiseChanged();

        // Decision completes early only from RetakeQuickView or from EndLocked.
        await Task.WhenAny(elapsed, view.Decision.Task).ConfigureAwait(false);
        // The window comes down here only when no retake claimed it; a claimed one waits for the
        // runner's answer.
        bool claimed;
        lock (_gate)
        {
            // Ended stops RetakeQuickView from putting a refused window back after this point.
            view.Ended = true;
            // A window that no longer points to this view was claimed by a retake.
            claimed = !ReferenceEquals(run.QuickView, view);
            if (!claimed) run.QuickView = null;
        }

        ct.ThrowIfCancellationRequested();
        // A claimed window waits for the runner's answer; an unclaimed one ends with no retake.
        return claimed
            ? await view.Decision.Task.WaitAsync(ct).ConfigureAwait(false)
            : false;
    }

    /// <summary>
    /// Camera lost for good: the flow moves on with the photos it has. With no photo at all the
    /// flow goes back to Start.
    /// </summary>
    private async Task<bool> FinishShortAsync(Run run, CancellationToken ct)
    {
        int taken;
        lock (_gate) taken = run.Frames.Count;
        _log.LogWarning("Capture: session {SessionId} finishes with the {Shots} photo(s) it has",
            run.Id, taken);

        // Outputs are made only when at least one photo exists; with none the flow goes back to
        // Start.
        if (taken > 0)
        {
            await ProcessAsync(run, ct).ConfigureAwait(false);
        }

        var moved = _runner.CameraLost(run.TakePhotos.Id, taken);
        // Kept at once only with photos, when the flow moved and its camera_lost next step isn't a
        // review.
        return taken > 0 && KeepsAtOnce(run, moved, "camera_lost");
    }

    private async Task ProcessAsync(Run run, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        // A filmed session with a video review goes on to that screen while the clip is made.
        if (ReviewsWhileMaking(run))
        {
            await StartForReviewAsync(run, ct).ConfigureAwait(false);
            return;
        }

        var started = _time.GetUtcNow();
        // The cut-off starts before the take, so the 12 s counts the log write and take start too.
        var cutOff = Task.Delay(ProcessingMost, _time, ct);
        Publish(run, CaptureActivity.Processing, null, started + ProcessingMost);

        // The returned task is the output making; the cut-off caps only how long the flow waits
        // for it.
        var made = await StartTakeAsync(run, ct).ConfigureAwait(false);
        await Task.WhenAny(made, cutOff).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        // Making goes on in the background and the take's state is published as each output lands.
        if (!made.IsCompleted)
        {
            // The outputs are late; the flow goes on and Keep waits for them.
            _log.LogWarning(
                "Capture: session {SessionId}'s outputs take longer than {Seconds} s; the flow goes on and Keep waits for them",
                run.Id, ProcessingMost.TotalSeconds);
            return;
        }

        // A take made within the minimum waits out the remainder.
        var settle = started + ProcessingLeast - _time.GetUtcNow();
        if (settle > TimeSpan.Zero)
        {
            var until = started + ProcessingLeast;
            var pause = Task.Delay(settle, _time, ct);
            Publish(run, CaptureActivity.Processing, null, until);
            await pause.ConfigureAwait(false);
        }
    }

    /// <summary>Writes the log, starts a take, and starts making its outputs.</summary>
    private async Task<Task> StartTakeAsync(Run run, CancellationToken ct)
    {
        // The log is written before the take is started.
        await WriteLogBeforeTakeAsync(run, ct).ConfigureAwait(false);

        int take;
        try
        {
            take = await _outputs.StartTakeAsync(run.Output, ct).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException
                                              or UnauthorizedAccessException or JsonException)
        {
            _log.LogError(exception,
                "Capture: couldn't start a take for session {SessionId}; its photos stay as raw frames",
                run.Id);
            // A take that can't start has no outputs to wait for, so it is marked made and the
            // screens stop waiting.
            lock (_gate) run.OutputsMade = true;
            PublishTake(run);
            return Task.CompletedTask;
        }

        IReadOnlyList<ShotFrame> frames;
        lock (_gate)
        {
            // The frames are copied under the lock and the previous take's published outputs are
            // cleared before making begins.
            frames = run.Frames.Values.ToArray();
            run.Outputs.Clear();
            run.OutputsMade = false;
            run.Kept = false;
        }

        // Stored on the run so RejectAsync can cancel this take's making.
        var making = new CancellationTokenSource();
        run.Composing = making;
        run.Take = take;
        run.TakeStatus = CaptureTakeStatus.Pending;
        // Making runs on the thread pool, off the run's queue, so review steps can be queued while
        // it works; ProcessAsync and RejectAsync await this task.
        run.Making = Task.Run(() => MakeAsync(run, take, frames, making.Token), CancellationToken.None);
        return run.Making;
    }

    private CaptureSessionLog LogOf(Run run, FlowSession session, DateTimeOffset? finishedAt)
    {
        IReadOnlyList<CaptureShotTiming> shots;
        string mode;
        string? aiStyle;
        CaptureClipLog? clip;
        lock (_gate)
        {
            // The shots come out in shot order, since Frames is keyed by shot number.
            shots = run.Frames.Values.OrderBy(frame => frame.Shot).Select(frame => frame.Timing).ToList();
            mode = run.Mode;
            aiStyle = run.AiStyle;
            clip = ClipLogLocked(run);
        }

        // The model recorded by a boomerang shot is preferred; otherwise the camera's current
        // model is used.
        var camera = run.CameraModel ?? _camera.Status.Camera?.Model;
        return new CaptureSessionLog(mode, camera, run.Setup.Capture, shots, finishedAt,
            session.Studio, session.Steps, run.Look, aiStyle, session.Choices,
            session.Taps, clip, session.AiConsent);
    }

    private async Task MakeAsync(Run run, int take, IReadOnlyList<ShotFrame> frames, CancellationToken ct)
    {
        // Everything composing needs is read once, so the outputs of one take share the same look,
        // overlay and strength.
        var capture = run.Setup.Capture;
        var look = SessionComposing.Look(run.Look);
        var glamStrength = run.Settings.GlamStrength;
        var overlay = SessionComposing.Overlay(run.Preset);
        var shots = frames.Select(frame => frame.Path).ToList();
        try
        {
            // A filmed mode makes only its clip, from the first frame's recording; a frame without
            // clip data makes nothing.
            if (Films(run))
            {
                // A filmed mode makes its clip and nothing else.
                if (frames.Count > 0 && frames[0].Clip is { } clip)
                {
                    await MakeClipAsync(run, take, frames[0].Path, clip, look, ct).ConfigureAwait(false);
                }

                return;
            }

            // A boomerang burst makes only its loop, from the first frame's burst.
            if (run.Boomerang)
            {
                // A boomerang makes its loop and nothing else.
                if (frames.Count > 0 && frames[0].Burst is { } burst)
                {
                    await TryAsync(run, "boomerang", async () =>
                    {
                        var path = await _outputs.WriteFileAsync(
                            run.Output, take, "boomerang", null, ".mp4",
                            (tmpPath, token) => ComposeBoomerangAsync(run,
                                new BoomerangRequest(
                                    burst.Frames, burst.Fps, look, overlay, glamStrength, burst.Brighten),
                                tmpPath, token),
                            ct).ConfigureAwait(false);
                        Made(run, take, "boomerang", null, path);
                    }).ConfigureAwait(false);
                }

                return;
            }

            // The print is composed straight into the writer's stream; left-out parts are logged
            // and the print still counts as made.
            await TryAsync(run, "print", async () =>
            {
                var path = await _outputs.WriteAsync(
                    run.Output, take, "print", null, ".jpg",
                    async (stream, token) =>
                    {
                        var problems = await SessionComposing.ComposePrintAsync(
                            run.Preset, shots, look, glamStrength, stream, run.PrintId, token).ConfigureAwait(false);
                        if (problems.Count > 0)
                        {
                            _log.LogWarning("Capture: session {SessionId}'s print left parts out: {Problems}",
                                run.Id, string.Join("; ", problems));
                        }
                    },
                    ct).ConfigureAwait(false);
                Made(run, take, "print", null, path);
            }).ConfigureAwait(false);

            // Singles are made for each frame, each as its own try, so one failed single doesn't
            // stop the rest.
            if (capture.MakeSingles is SinglesPlain or SinglesOverlay)
            {
                // The overlay only for "overlay" singles.
                var singles = capture.MakeSingles == SinglesOverlay ? overlay : null;
                foreach (var frame in frames)
                {
                    await TryAsync(run, "single", async () =>
                    {
                        var path = await _outputs.WriteAsync(
                            run.Output, take, "single", frame.Shot, ".jpg",
                            (stream, token) => ComposeSingleAsync(run, new SingleRequest(
                                    frame.Path, look, singles, glamStrength),
                                stream, token),
                            ct).ConfigureAwait(false);
                        Made(run, take, "single", frame.Shot, path);
                    }).ConfigureAwait(false);
                }
            }

            // A gif is made when the capture plan asks for one or the session's mode is gif.
            if (capture.OutputGif || string.Equals(run.Mode, "gif", StringComparison.Ordinal))
            {
                await TryAsync(run, "gif", async () =>
                {
                    var path = await _outputs.WriteAsync(
                        run.Output, take, "gif", null, ".gif",
                        (stream, token) => ComposeGifAsync(run, new GifRequest(
                                shots, look, overlay, run.Settings.GifFrameMs, glamStrength),
                            stream, token),
                        ct).ConfigureAwait(false);
                    Made(run, take, "gif", null, path);
                }).ConfigureAwait(false);
            }

            // Originals are added one frame at a time, each as its own try.
            if (capture.UploadOriginals)
            {
                foreach (var frame in frames)
                {
                    await TryAsync(run, "original", async () =>
                    {
                        var path = await _outputs.AddOriginalAsync(run.Output, take, frame.Path, ct)
                            .ConfigureAwait(false);
                        Made(run, take, "original", frame.Shot, path);
                    }).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException)
        {
            return; // rejected mid-take
        }
        catch (InvalidOperationException exception)
        {
            _log.LogInformation(exception, "Capture: take {Take} of session {SessionId} stopped taking outputs",
                take, run.Id);
        }
        finally
        {
            // Whatever stopped it, the current take's outputs are done.
            bool current;
            lock (_gate)
            {
                // Only the take still current is marked made; an older take's end doesn't mark a
                // newer take's outputs.
                current = run.Take == take;
                if (current) run.OutputsMade = true;
            }

            if (current) PublishTake(run);
        }
    }

    private void Made(Run run, int take, string role, int? number, string? path)
    {
        // No path means the output wasn't written, so nothing is recorded.
        if (string.IsNullOrEmpty(path)) return; // the composer or the writer already logged why
        lock (_gate)
        {
            // An output from an older take is dropped.
            if (run.Take != take) return;
            // Each output carries its written path and its path by the same name in the event's
            // watch folder.
            run.Outputs.Add(new CaptureOutput(role, number, path, Path.Combine(run.Output.WatchFolder, Path.GetFileName(path))));
        }

        PublishTake(run);
    }

    private async Task ComposeSingleAsync(Run run, SingleRequest request, Stream output, CancellationToken ct)
    {
        var made = await Compositor.ComposeSingleAsync(request, output, ct).ConfigureAwait(false);
        OverlayLeftOff(run, "single", made.OverlayProblem);
    }

    private async Task ComposeGifAsync(Run run, GifRequest request, Stream output, CancellationToken ct)
    {
        var made = await Compositor.ComposeGifAsync(request, output, ct).ConfigureAwait(false);
        OverlayLeftOff(run, "gif", made.OverlayProblem);
    }

    private async Task<bool> ComposeBoomerangAsync(Run run, BoomerangRequest request, string tmpPath, CancellationToken ct)
    {
        var made = await _boomerangs.ComposeBoomerangAsync(request, tmpPath, ct).ConfigureAwait(false);
        // A failed boomerang is logged and false is returned to the writer; a made one only logs a
        // left-off overlay.
        if (!made.Made)
        {
            _log.LogError("Capture: couldn't make the boomerang of session {SessionId}: {Failure}",
                run.Id, made.Failure);
        }
        else
        {
            OverlayLeftOff(run, "boomerang", made.OverlayProblem);
        }

        return made.Made;
    }

    private void OverlayLeftOff(Run run, string role, string? problem)
    {
        if (problem is not null)
        {
            _log.LogWarning("Capture: session {SessionId}'s {Role} left the overlay off: {Problem}",
                run.Id, role, problem);
        }
    }

    /// <summary>
    /// One output's failure is logged and the take goes on. Cancels and invalid-operation faults
    /// end the take and are left to the caller.
    /// </summary>
    private async Task TryAsync(Run run, string role, Func<Task> make)
    {
        try
        {
            // Only this output's failure is swallowed; cancels and invalid-operation faults go to
            // MakeAsync to end the take.
            await make().ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException
                                              and not InvalidOperationException)
        {
            _log.LogError(exception, "Capture: couldn't make the {Role} of session {SessionId}",
                role, run.Id);
        }
    }

    // The take is kept at once when the flow moved on and its next step isn't a review.
    private static bool KeepsAtOnce(Run run, bool moved, string outcome)
    {
        // Example: when the "default" next step is a review, the take waits for the review's Keep.
        // A missing next step gives no kind, so the take is kept at once whenever the flow moved.
        var target = run.TakePhotos.Next.GetValueOrDefault(outcome);
        var kind = run.Preset.Flow.Steps
            .FirstOrDefault(step => string.Equals(step.Id, target, StringComparison.Ordinal))?.Kind;
        return moved && kind != "review";
    }

    // Writes the session's row and its choices again when any earlier write didn't land.
    private void SaveRowAgain(Run run)
    {
        // Every saved flag is true in the common case, so nothing is written.
        if (run.RowSaved && run.AiStyleSaved && run.ModeSaved && run.AiVideoSaved && run.AiConsentSaved) return;

        string? aiStyle;
        string mode;
        string? aiVideo;
        string? aiConsent;
        // The current choices are copied under the lock, then written outside it.
        lock (_gate)
        {
            aiStyle = run.AiStyle;
            mode = run.Mode;
            aiVideo = run.AiVideo;
            aiConsent = run.AiConsent;
        }

        try
        {
            // The row and every choice are written again with the current values, not only the
            // ones whose flag is false.
            _sessions.Begin(run.Id, run.Setup.EventId, mode, run.Output.OriginalsFolder, run.Output.StartedAt, aiStyle);
            _sessions.SetAiStyle(run.Id, aiStyle);
            _sessions.SetAiVideo(run.Id, aiVideo);
            _sessions.SetAiConsent(run.Id, aiConsent);
            // The flags are set only after all four calls return, so a throw leaves each of them
            // as it was for a later try.
            run.RowSaved = true;
            run.AiStyleSaved = true;
            run.AiVideoSaved = true;
            run.AiConsentSaved = true;
            // Mode is written only when its own write is still unproven.
            if (!run.ModeSaved)
            {
                _sessions.SetMode(run.Id, mode);
                run.ModeSaved = true;
            }

            _log.LogInformation(
                "Capture: session {SessionId}'s row and AI style ({Style}) were written again before its take is kept, in mode {Mode}, AI video {Video}, AI choice {Choice}",
                run.Id, aiStyle ?? "none", mode, aiVideo ?? "none", aiConsent is null ? "none" : "recorded");
        }
        catch (Exception exception)
        {
            _log.LogError(exception,
                "Capture: couldn't write session {SessionId}'s AI style ({Style}), mode ({Mode}), AI video ({Video}) or AI choice ({Choice}); its photos upload with the event's style, and with no AI choice they go to no AI",
                run.Id, aiStyle ?? "none", mode, aiVideo ?? "none", aiConsent is null ? "none" : "recorded");
        }
    }

    // Records the kept outputs of the event's AI kind, in number order, for the AI print.
    private void RecordAiPrint(Run run, IReadOnlyList<CaptureOutput> kept)
    {
        var aiKind = run.Setup.AiKind;
        // No AI print when the event has no AI kind or the guest turned AI off.
        if (aiKind is null || string.Equals(run.AiStyle, "off", StringComparison.Ordinal)) return;

        // Example: outputs print, single 2 and single 1 with AI kind "single" give the single 1
        // path, then the single 2 path.
        var paths = kept
            .Where(output => string.Equals(output.Role, aiKind, StringComparison.Ordinal))
            .OrderBy(output => output.Number)
            .Select(output => CaptureOutputPaths.Normalize(output.Path))
            .ToList();
        // Nothing of the AI kind was kept, so no AI print row is added.
        if (paths.Count == 0) return;

        try
        {
            _aiPrints.Add(run.Id, run.Setup.EventId, _time.GetUtcNow(), aiKind, paths);
        }
        catch (DbException exception)
        {
            _log.LogError(exception, "Capture: couldn't record session {SessionId}'s AI print; it gets none", run.Id);
        }
    }

    // ------------------------------------------------------------------ take state

    private async Task RejectAsync(Run run)
    {
        // Only a pending take can be rejected.
        if (run.Take is not { } take || run.TakeStatus != CaptureTakeStatus.Pending) return;

        // Making is cancelled first, then awaited without throwing, so no output lands after the
        // rejection.
        run.Composing?.Cancel();

        await run.Making.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);

        try
        {
            // The writer rejects the take's files; only then is the take marked rejected and its
            // outputs cleared.
            await _outputs.RejectAsync(run.Output, take).ConfigureAwait(false);
            run.TakeStatus = CaptureTakeStatus.Rejected;
            _log.LogInformation("Capture: session {SessionId} rejected take {Take} for a retake",
                run.Id, take);
            lock (_gate)
            {
                run.Outputs.Clear();
                run.OutputsMade = false;
                run.Kept = false;
            }

            PublishTake(run);
        }
        catch (InvalidOperationException exception)
        {
            _log.LogWarning(exception, "Capture: take {Take} of session {SessionId} is being kept; keeping it",
                take, run.Id);
            await KeepAsync(run).ConfigureAwait(false);
        }
        finally
        {
            // The making source is done with after either path, so it is disposed and cleared.
            run.Composing?.Dispose();
            run.Composing = null;
        }
    }

    // ------------------------------------------------------------------ end of session

    private async Task EndAsync(Run run, FlowSession ended)
    {
        try
        {
            // A take still pending is kept; rejected takes stay rejected.
            await KeepAsync(run).ConfigureAwait(false);

            var finishedAt = _time.GetUtcNow();
            var log = LogOf(run, ended, finishedAt);
            var shots = log.Shots;
            // A session counts as kept when it has a take that wasn't rejected; it finishes as
            // "cancelled" otherwise.
            var kept = run.Take.HasValue && run.TakeStatus != CaptureTakeStatus.Rejected;

            try
            {
                // A failed log write is logged and the end goes on to the row's finish.
                await _outputs.WriteSessionLogAsync(run.Output, log).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                                  or JsonException)
            {
                _log.LogError(exception, "Capture: couldn't write the log of session {SessionId}", run.Id);
            }

            try
            {
                // The shot count comes from the log, i.e. from every frame in the run.
                _sessions.Finish(run.Id, kept ? "finished" : "cancelled", shots.Count, finishedAt);
            }
            catch (DbException exception)
            {
                _log.LogError(exception, "Capture: couldn't record the end of session {SessionId}", run.Id);
            }

            // Listeners hear of the end even when the log or the row couldn't be written.
            RaiseSessionEnded();

            _staging.ClearSession(run.Id);
            _log.LogInformation("Capture: session {SessionId} ended with {Shots} photo(s), {Kept}",
                run.Id, shots.Count, kept ? "kept" : "nothing kept");
        }
        finally
        {
            // The run's token sources are disposed last, after all of its end work.
            run.Dispose();
        }
    }

    // ------------------------------------------------------------------ broadcast

    private void Publish(Run run, CaptureActivity activity, int? shot, DateTimeOffset? until)
    {
        lock (_gate)
        {
            // A run that is no longer current publishes nothing.
            if (!ReferenceEquals(_run, run)) return;
            _state = StateLocked(run, activity, shot, until);
        }

        RaiseChanged();
    }

    private void FiresAtZero(Run run, DateTimeOffset zero)
    {
        lock (_gate)
        {
            // Only for the current run during a countdown, and only when the shutter hasn't set
            // the zero already; the first value wins.
            if (!ReferenceEquals(_run, run) ||
                _state.Activity != CaptureActivity.Countdown ||
                _state.FiresAt is not null)
            {
                return;
            }

            _state = _state with { FiresAt = zero };
        }

        RaiseChanged();
    }

    private void OnShutterFires(object? sender, CameraShutter shutter)
    {
        lock (_gate)
        {
            // The shutter's own time is taken only for the current run's firing shot during a
            // countdown that has no zero yet.
            if (_run is not { } run ||
                run.Id != shutter.SessionId ||
                run.Firing != shutter.ShotIndex ||
                _state.Activity != CaptureActivity.Countdown ||
                _state.FiresAt is not null)
            {
                return;
            }

            // The countdown's zero is the shutter's own firing.
            _state = _state with { FiresAt = shutter.FiresAt };
        }

        RaiseChanged();
    }

    private void PublishTake(Run run)
    {
        lock (_gate)
        {
            if (!ReferenceEquals(_run, run)) return;
            // Only the take's parts change; activity, shot and countdown stay as they are.
            _state = _state with
            {
                Outputs = [.. run.Outputs],
                OutputsMade = run.OutputsMade,
                Kept = run.Kept,
                AiStyle = run.AiStyle,
                AiVideo = run.AiVideo,
            };
        }

        RaiseChanged();
    }

    /// <summary>
    /// Builds a whole new state; anything not set here (such as FiresAt or DoneFrom) starts empty.
    /// </summary>
    private static CaptureEngineState StateLocked(
        Run run, CaptureActivity activity, int? shot, DateTimeOffset? until) => new(
        activity, shot, until,
        PhotosLocked(run))
        {
            Outputs = [.. run.Outputs],
            OutputsMade = run.OutputsMade,
            Kept = run.Kept,
            AiStyle = run.AiStyle,
            AiVideo = run.AiVideo,
            Focusing = run.Focusing,
        };

    /// <summary>
    /// Filmed clips are left out of the photos; burst shots show their first kept frame.
    /// </summary>
    private static Dictionary<int, string> PhotosLocked(Run run) =>
        run.Frames.Where(frame => frame.Value.Clip is null)
            .ToDictionary(frame => frame.Key, frame => frame.Value.Path);

    private void RaiseChanged()
    {
        try
        {
            // A throwing handler is logged so it can't break the camera, flow or queue code that
            // raised the change.
            Changed?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception exception)
        {
            _log.LogError(exception, "Capture: a session engine change's handler failed");
        }
    }

    private void RaiseSessionEnded()
    {
        try
        {
            SessionEnded?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception exception)
        {
            _log.LogError(exception, "Capture: a session end's handler failed");
        }
    }

    // ------------------------------------------------------------------ queue

    /// <summary>
    /// Off the caller, in order, one at a time per run. One failure never reaches another entry.
    /// </summary>
    private void Enqueue(Run? run, string what, Func<Task> work)
    {
        // Each item chains onto the run's last one, so a run's items run one after another in
        // order; with no run the item starts at once with no order against others. Unwrap makes
        // the chain wait for the whole async work.
        var next = (run?.Work ?? Task.CompletedTask)
            .ContinueWith(
                _ => RunQueuedAsync(what, work),
                CancellationToken.None,
                TaskContinuationOptions.DenyChildAttach,
                TaskScheduler.Default)
            .Unwrap();
        // A null run has no queue to extend.
        if (run is not null) run.Work = next;
        // A finished total is replaced; otherwise the new item is joined to what is still running.
        _settled = _settled.IsCompleted ? next : Task.WhenAll(_settled, next);
    }

    private async Task RunQueuedAsync(string what, Func<Task> work)
    {
        try
        {
            // Errors are logged and swallowed, so the chain never faults and the next item always
            // runs.
            await work().ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _log.LogError(exception, "Capture: the session engine couldn't {What}", what);
        }
    }

    // The guest's stop: only for a stoppable recording that has run at least DoneAfter, and only
    // once.
    public bool StopRecording()
    {
        string sessionId;
        lock (_gate)
        {
            // Example: a recording started at T with a 5 s DoneAfter refuses a stop at T+3 s and
            // accepts one at T+6 s, once.
            var now = _time.GetUtcNow();
            if (_disposed || _run is not { Filming: { CanStop: true } filming } run ||
                filming.StartedAt is not { } started || filming.Stopped || now < started + DoneAfter)
            {
                return false;
            }

            // Marked stopped under the lock, so a second tap returns false before the camera is
            // asked again.
            filming.Stopped = true;
            sessionId = run.Id;
            // The recording's end on screen moves to now.
            if (_state.Activity == CaptureActivity.Recording) _state = _state with { Until = now };
        }

        // The camera is told outside the lock.
        _camera.StopRecord(sessionId);
        RaiseChanged();
        return true;
    }

    // ------------------------------------------------------------------ filmed sessions

    // A shot is a clip whenever the session's mode is a moving one and — for the boomerang — video
    // clips are on; otherwise a boomerang is the stills burst.
    private static bool Films(Run run) =>
        StudioTakeModes.IsMoving(run.Mode) &&
        (!run.Boomerang || run.Setup.Capture.VideoClips);

    /// <summary>
    /// Any mode other than slowmo or boomerang films as a plain video.
    /// </summary>
    private static string PurposeOf(string mode) => mode switch
    {
        "slowmo" => "slowmo",
        "boomerang" => "boomerang",
        _ => "video",
    };

    private static string KindOf(string purpose) => purpose switch
    {
        "slowmo" => "slowmo",
        "boomerang" => "boomerang",
        _ => "video",
    };

    private static VideoClipPurpose MakingOf(string purpose) => purpose switch
    {
        "slowmo" => VideoClipPurpose.Slowmo,
        "boomerang" => VideoClipPurpose.Boomerang,
        _ => VideoClipPurpose.Video,
    };

    /// <summary>
    /// One shot's recording length in milliseconds: the mode's seconds, held to the step's limits;
    /// a filmed boomerang has a fixed length.
    /// </summary>
    public static int RecordMs(string mode, StudioTakePhotosSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // Example: 3 slowmo seconds within the step's limits give 3000 ms; video seconds above the
        // limit are held to its maximum before the 1000 ms multiplier.
        return mode switch
        {
            "slowmo" =>
                BoomerangBurstMs * Math.Clamp(
                    settings.SlowmoSeconds,
                    StudioStepLimits.SlowmoSeconds.Min, StudioStepLimits.SlowmoSeconds.Max),

            "boomerang" => FilmedBoomerangMs,
            _ => BoomerangBurstMs * Math.Clamp(
                settings.VideoSeconds,
                StudioStepLimits.VideoSeconds.Min, StudioStepLimits.VideoSeconds.Max),
        };
    }

    private static bool FocusesBeforeFilming(CameraProfile profile) => profile.FocusBeforeShot;

    // A filmed take whose next step is a review with a video design goes on to that review while
    // its clip is made.
    private static bool ReviewsWhileMaking(Run run) =>
        Films(run) &&
        run.TakePhotos.Next.GetValueOrDefault("default") is { } target &&
        run.Preset.Flow.Steps.FirstOrDefault(step => string.Equals(step.Id, target, StringComparison.Ordinal)) is
        { Kind: "review" } &&
        run.Preset.Screens.Designs.GetValueOrDefault("review")?.Video is not null;

    private async Task StartForReviewAsync(Run run, CancellationToken ct)
    {
        // Processing shows with no end time, and the flow goes on without waiting for the clip.
        Publish(run, CaptureActivity.Processing, null, null);
        await StartTakeAsync(run, ct).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        _log.LogInformation(
            "Capture: session {SessionId} goes on to its video Review while its clip is made", run.Id);
    }

    private static CaptureClipLog? ClipLogLocked(Run run)
    {
        CaptureClipLog? clip = null;
        // Scanned in shot order, so the last filmed frame gives the log's clip.
        foreach (var frame in run.Frames.Values)
        {
            if (frame.Clip is not { } filmed) continue;
            // The recorded length goes in as seconds: 4500 ms logs 4.5.
            clip = new CaptureClipLog(
                Path.GetFileName(frame.Path), filmed.Purpose, filmed.Fps, filmed.RecordedMs / 1000.0);
        }

        return clip;
    }

    // Once per filmed session, as soon as it has photos to take, the camera gets ready to film.
    private void FollowFilmingLocked(Run run, FlowSession session)
    {
        // The camera is readied once per run, only once the session has photos to take and its
        // mode films.
        if (run.MovieAsked || session.Photos == 0 || !Films(run)) return;
        run.MovieAsked = true;
        Enqueue(run, "get the camera ready to film", () => PrepareInTurnAsync(run));
    }

    // Back to photos once the filming is over, in the camera's turn.
    private void EndMovieLocked(Run run)
    {
        // Only a run that asked the camera to film puts it back, and only once.
        if (!run.MovieAsked || run.MovieEnded) return;
        run.MovieEnded = true;
        // The turn is asked for here, so it comes after what is already waiting for the camera.
        var turn = _cameraTurn.WaitAsync(CancellationToken.None);
        var sessionId = run.Id;
        // Queued with no run, so an ended run's work doesn't hold it back; the turn it waits on
        // was requested above.
        Enqueue(null, "put the camera back for photos", () => EndMovieInTurnAsync(sessionId, turn));
    }

    private async Task EndMovieInTurnAsync(string sessionId, Task turn)
    {
        // The camera turn requested in EndMovieLocked is held here and released in the finally,
        // whatever the camera answers.
        await turn.ConfigureAwait(false);
        try
        {
            // The camera says it is back for photos, so no fallback is needed.
            if (await _camera.EndMovieAsync().ConfigureAwait(false))
            {
                _log.LogInformation("Capture: the camera is back for photos after session {SessionId}",
                    sessionId);
                return;
            }

            await PutPhotoProfileBackAsync(sessionId).ConfigureAwait(false);
        }
        finally
        {
            _cameraTurn.Release();
        }
    }

    /// <summary>
    /// The fallback when the camera didn't say it was back for photos: the camera's photo profile
    /// goes on again, or, with no ready camera, its next connect puts it back.
    /// </summary>
    private async Task PutPhotoProfileBackAsync(string sessionId)
    {
        // With no ready camera the profile can't be applied now.
        if (_camera.Status is not { State: CameraState.Ready, Camera: { } camera })
        {
            _log.LogWarning(
                "Capture: the camera didn't say it was back for photos after session {SessionId}; its next connect puts it back",
                sessionId);
            return;
        }

        _log.LogWarning(
            "Capture: the camera didn't say it was back for photos after session {SessionId}; its photo profile goes on again",
            sessionId);
        try
        {
            // Loaded without a token, since this runs after the session may have ended.
            var cameras = _settings is null
                ? CameraSettings.Defaults
                : (await _settings.LoadAsync().ConfigureAwait(false)).Camera;
            await CameraProfileApply.ApplyAsync(_camera, cameras.For(camera.Model), camera.Model, _log)
                .ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _log.LogError(exception,
                "Capture: couldn't put the camera's photo profile back after session {SessionId}",
                sessionId);
        }
    }

    private async Task PrepareInTurnAsync(Run run)
    {
        var ct = run.Shooting.Token;
        try
        {
            // An ended run doesn't take the turn.
            await _cameraTurn.WaitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        try
        {
            // The result stays on the run (Run.Prepared) for reuse; this call itself ignores it.
            await PrepareAsync(run, null, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // the run ended
        }
        finally
        {
            _cameraTurn.Release();
        }
    }

    // Gets the camera ready to film the run's mode; a successful prepare on the same camera is
    // reused.
    private async Task<CameraPrepareResult> PrepareAsync(Run run, CameraSettings? cameras, CancellationToken ct)
    {
        // A camera that isn't ready gives a retryable notReady result without asking it.
        if (_camera.Status is not { State: CameraState.Ready, Camera: { } camera })
            return CameraPrepareResult.Failed("notReady", true);

        // A successful prepare is reused only for the same camera identity object; a reconnect or
        // failure prepares again.
        if (run.Prepared is { Result.Succeeded: true } prepared && ReferenceEquals(prepared.Camera, camera))
            return prepared.Result;

        cameras ??= _settings is null
            ? CameraSettings.Defaults
            : (await _settings.LoadAsync(ct).ConfigureAwait(false)).Camera;
        var purpose = PurposeOf(run.Mode);
        var values = CameraMovieValues.For(cameras.For(camera.Model), purpose);
        // Marked so that the camera is put back for photos after the session even when this
        // prepare failed.
        lock (_gate) run.MovieAsked = true;

        var result = await _camera.PrepareMovieAsync(run.Id, purpose, values, ct).ConfigureAwait(false);
        // Failed results are stored too, but only a success is reused.
        run.Prepared = new PreparedMovie(camera, result);
        if (result.Succeeded)
        {
            _log.LogInformation(
                "Capture: the camera is ready to film session {SessionId}'s {Purpose} at {Width}x{Height}, {Fps} fps",
                run.Id, purpose, result.Width, result.Height, result.Fps);
        }
        else
        {
            _log.LogWarning("Capture: the camera couldn't get ready to film session {SessionId}'s {Purpose} ({Code})",
                run.Id, purpose, result.Code);
        }

        return result;
    }

    private void OnRecordingStarted(object? sender, CameraRecordingStarted started)
    {
        lock (_gate)
        {
            // Only the first start of the current run's clip counts, matched by session id.
            if (_disposed || _run is not { Filming: { StartedAt: null } filming } run ||
                !string.Equals(run.Id, started.SessionId, StringComparison.Ordinal))
            {
                return;
            }

            var now = _time.GetUtcNow();
            // The start time is kept even before the screen shows Recording; PublishRecording uses
            // it later.
            filming.StartedAt = now;
            if (_state.Activity != CaptureActivity.Recording) return;
            // Already showing Recording: the end time and the stop time are set from the real
            // start.
            _state = FilmingFrom(_state, filming, now);
        }

        RaiseChanged();
    }

    // With no lead the recording shows at once; otherwise it shows from the countdown's zero,
    // unless it is already over.
    private async Task<CameraClipResult> RecordFromZeroAsync(
        Run run, int shot, FilmingClip filming, DateTimeOffset zero, int leadMs, CancellationToken ct)
    {
        // No lead: the screen shows Recording now and the clip is awaited directly.
        if (leadMs <= 0)
        {
            Publish(run, CaptureActivity.Recording, shot, null);
            return await _camera.RecordAsync(run.Id, filming.MaxMs, ct).ConfigureAwait(false);
        }

        // Recording starts at once; only the screen's switch to Recording waits for the
        // countdown's zero.
        var untilZero = zero - _time.GetUtcNow();
        var atZero = Task.Delay(untilZero > TimeSpan.Zero ? untilZero : TimeSpan.Zero, _time, ct);
        var recording = _camera.RecordAsync(run.Id, filming.MaxMs, ct);
        await Task.WhenAny(recording, atZero).ConfigureAwait(false);
        // A clip that already finished, or a cancelled run, never shows Recording.
        if (!ct.IsCancellationRequested && !recording.IsCompleted)
        {
            PublishRecording(run, shot, filming);
        }

        return await recording.ConfigureAwait(false);
    }

    private void PublishRecording(Run run, int shot, FilmingClip filming)
    {
        lock (_gate)
        {
            if (!ReferenceEquals(_run, run)) return;
            // The Recording state is built fresh, then timed from the camera's real start when it
            // has arrived.
            _state = StateLocked(run, CaptureActivity.Recording, shot, null);
            if (filming.StartedAt is { } started)
            {
                _state = FilmingFrom(_state, filming, started);
            }
        }

        RaiseChanged();
    }

    /// <summary>
    /// Example: a start at T with 10000 max ms ends at T+10 s, and a stoppable clip can be stopped
    /// from T+5 s.
    /// </summary>
    private static CaptureEngineState FilmingFrom(CaptureEngineState state, FilmingClip filming, DateTimeOffset started) =>
        state with
        {
            Until = started + TimeSpan.FromMilliseconds(filming.MaxMs),
            DoneFrom = filming.CanStop ? started + DoneAfter : null,
        };

    private async Task MakeClipAsync(
        Run run, int take, string cameraFile, FilmedClip clip, CaptureLook look, CancellationToken ct)
    {
        var kind = KindOf(clip.Purpose);
        // Sound is kept only for a plain video clip and only when the step allows it.
        var request = new VideoClipRequest(
            cameraFile, MakingOf(clip.Purpose), TimeSpan.FromMilliseconds(clip.RecordedMs), look,
            SessionComposing.ClipOverlay(run.Preset), clip.Mount,
            string.Equals(clip.Purpose, "video", StringComparison.Ordinal) && run.Settings.VideoSound);
        await TryAsync(run, kind, async () =>
        {
            var path = await _outputs.WriteFileAsync(
                run.Output, take, kind, null, ".mp4",
                (tmpPath, token) => ComposeClipAsync(run, kind, request, tmpPath, token),
                ct).ConfigureAwait(false);
            Made(run, take, kind, null, path);
        }).ConfigureAwait(false);
    }

    private async Task<bool> ComposeClipAsync(
        Run run, string kind, VideoClipRequest request, string tmpPath, CancellationToken ct)
    {
        // With no clip composer nothing is made and the writer gets false.
        if (_clips is null)
        {
            _log.LogError("Capture: session {SessionId}'s {Kind} can't be made: no clip maker", run.Id, kind);
            return false;
        }

        var made = await _clips.ComposeClipAsync(request, tmpPath, ct).ConfigureAwait(false);
        if (!made.Made)
        {
            _log.LogError("Capture: couldn't make the {Kind} of session {SessionId}: {Failure}",
                kind, run.Id, made.Failure);
            return false;
        }

        OverlayLeftOff(run, kind, made.OverlayProblem);
        _log.LogInformation(
            "Capture: session {SessionId}'s {Kind} is {Width}x{Height}, {Seconds:0.0} s, from {Fps} fps slowed {Slowdown}x, {Sound}",
            run.Id, kind, made.Width, made.Height, made.Duration.TotalSeconds, made.CameraFps, made.Slowdown,
            made.Sound ? "with sound" : "silent");
        return true;
    }

    // ------------------------------------------------------------------ run state

    private sealed record ShotFrame(
        int Shot, string Path, CaptureShotTiming Timing, BurstFrames? Burst = null, FilmedClip? Clip = null);

    /// <summary>
    /// A boomerang burst's kept frame paths, their frame rate and whether live view was brightened.
    /// </summary>
    private sealed record BurstFrames(IReadOnlyList<string> Frames, double Fps, bool Brighten);

    /// <summary>
    /// One Quick View: Decision resolves true when a retake moved the flow and false otherwise;
    /// Ended is set once QuickViewAsync stops waiting.
    /// </summary>
    private sealed class QuickViewWindow
    {
        public QuickViewWindow(int shot)
        {
            Shot = shot;
            Decision = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public int Shot { get; }

        public TaskCompletionSource<bool> Decision { get; }

        public bool Ended { get; set; }
    }

    /// <summary>
    /// Everything one flow session needs on the engine side; fields read by handlers are used under
    /// the engine's _gate.
    /// </summary>
    private sealed class Run : IDisposable
    {
        public Run(FlowSession session, CaptureEventSetup setup, StudioPreset preset, StudioFlowStep takePhotos)
        {
            Id = session.Id;
            Setup = setup;
            Preset = preset;
            TakePhotos = takePhotos;
            // A step with no take-photos settings uses the defaults.
            Settings = takePhotos.Settings as StudioTakePhotosSettings ?? new StudioTakePhotosSettings();
            Mode = session.Mode;
            PrintId = session.PrintId;
            AiStyle = session.AiStyle;
            Output = new CaptureOutputSession(setup.EventId, session.Id, setup.WatchFolder, session.StartedAt);
            Last = session;
            Look = session.Look;
        }

        /// <summary>
        /// The saved flags start true: nothing is unproven until a write is queued and clears its
        /// flag.
        /// </summary>
        public bool ModeSaved { get; set; } = true;

        public bool AiStyleSaved { get; set; } = true;

        public bool AiVideoSaved { get; set; } = true;

        public bool AiConsentSaved { get; set; } = true;

        /// <summary>
        /// Cancelled by EndLocked and Dispose; shooting, waiting and preparing all watch it.
        /// </summary>
        public CancellationTokenSource Shooting { get; } = new();

        /// <summary>
        /// The tail of the run's queue, extended by Enqueue.
        /// </summary>
        public Task Work { get; set; } = Task.CompletedTask;

        /// <summary>
        /// The step count at the last take-photos entry; -1 so the first entry always starts a
        /// shoot.
        /// </summary>
        public int Visit { get; set; } = -1;

        /// <summary>
        /// Keyed by shot number, so frames stay in shot order and a retaken shot replaces its slot.
        /// </summary>
        public SortedDictionary<int, ShotFrame> Frames { get; } = new();

        public List<CaptureOutput> Outputs { get; } = new();

        public int NextFrame { get; set; } = 1;

        /// <summary>
        /// The current take's output making; completed when there is none.
        /// </summary>
        public Task Making { get; set; } = Task.CompletedTask;

        public string Id { get; }

        public CaptureEventSetup Setup { get; }

        public StudioPreset Preset { get; }

        public StudioFlowStep TakePhotos { get; }

        public StudioTakePhotosSettings Settings { get; }

        public string Mode { get; set; }

        public string? PrintId { get; set; }

        public string? AiStyle { get; set; }

        public bool RowSaved { get; set; }

        public string? AiVideo { get; set; }

        public string? AiConsent { get; set; }

        public bool Boomerang => string.Equals(Mode, "boomerang", StringComparison.Ordinal);

        public CaptureOutputSession Output { get; }

        public FlowSession Last { get; set; }

        public int StepsSeen { get; set; }

        public QuickViewWindow? QuickView { get; set; }

        public bool OnCamera { get; set; }

        public DateTimeOffset? LostSince { get; set; }

        public bool Focusing { get; set; }

        public bool OutputsMade { get; set; }

        public bool Kept { get; set; }

        public TaskCompletionSource? CameraBack { get; set; }

        public string? Look { get; set; }

        public int? Firing { get; set; }

        public string? CameraModel { get; set; }

        public int? Take { get; set; }

        public CaptureTakeStatus TakeStatus { get; set; }

        public CancellationTokenSource? Composing { get; set; }

        public bool MovieAsked { get; set; }

        public bool MovieEnded { get; set; }

        public PreparedMovie? Prepared { get; set; }

        public FilmingClip? Filming { get; set; }

        /// <summary>
        /// Disposes the token sources; EndAsync calls this last.
        /// </summary>
        public void Dispose()
        {
            Shooting.Dispose();
            Composing?.Dispose();
        }
    }

    /// <summary>
    /// A prepare result tied to the camera identity it was made on.
    /// </summary>
    private sealed record PreparedMovie(CameraIdentity Camera, CameraPrepareResult Result);

    /// <summary>
    /// What a filmed shot recorded: its purpose, length in ms, frame rate and mount.
    /// </summary>
    private sealed record FilmedClip(string Purpose, int RecordedMs, double Fps, string Mount);

    /// <summary>
    /// One recording in progress: its maximum length, whether the guest may stop it, when the
    /// camera said it started, and whether a stop was asked.
    /// </summary>
    private sealed class FilmingClip
    {
        public FilmingClip(int maxMs, bool canStop)
        {
            MaxMs = maxMs;
            CanStop = canStop;
        }

        public int MaxMs { get; }

        public bool CanStop { get; }

        public DateTimeOffset? StartedAt { get; set; }

        public bool Stopped { get; set; }
    }

    /// <summary>
    /// Taken moves on, Lost waits for the camera, Failed ends the run with the photos it has.
    /// </summary>
    private enum ShotOutcome
    {
        Taken = 0,
        Lost = 1,
        Failed = 2,
    }
}
