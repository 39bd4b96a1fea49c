/*
 * Runs a guest through a loaded studio preset's flow: it holds the current step, the session begun
 * at Start, and the clocks that time each step out, all guarded by one lock. Public calls check
 * that the caller names the step the runner is on, change state under the lock through the Locked
 * helpers and MoveTo, then raise Changed outside the lock with the session that ended, if any.
 * Every move goes through MoveToStep, which logs the step being left into the session, restarts
 * the clocks and ends the session when the target is Start. Arm points a single one-shot timer at
 * the deadline Deadline works out, and OnTimer moves the flow on when it passes. Load must come
 * first, and it is refused while a session runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services.Capture.Session;
using SysaVan.Booth.Services.Capture.Studio;

namespace SysaVan.Booth.Services.Capture.Flow;

/// <summary>
/// Once disposed, every step call returns false or does nothing, and Load is refused.
/// </summary>
public sealed class FlowRunner : IDisposable
{
    /// <summary>
    /// Longest time a clip wait or a details hold can keep a step open, and the cap on how far a
    /// share hold moves the own clock; see Deadline and HoldOn.
    /// </summary>
    public static readonly TimeSpan HoldLimit = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Floor for the timer's due time, so a deadline already passed fires on the next tick rather
    /// than giving the timer a negative wait.
    /// </summary>
    private static readonly TimeSpan _shortestWait = TimeSpan.FromMilliseconds(1);
    /// <summary>
    /// Manifest with every consent flag false and empty lists, used by FixLocked when the session's
    /// offer gives no manifest.
    /// </summary>
    private static readonly AiConsentManifest _noConsent = new AiConsentManifest(false, false, null, false, null, [], []);

    private readonly TimeProvider _time;
    private readonly ILogger<FlowRunner> _log;
    private readonly ITimer _timer;
    private Loaded? _loaded;
    private StudioFlowStep? _step;
    /// <summary>
    /// Moment the current step was entered; a clip wait and HoldOn measure HoldLimit from here.
    /// </summary>
    private DateTimeOffset _enteredAt;
    /// <summary>
    /// Last guest activity, where the idle clock starts.
    /// </summary>
    private DateTimeOffset _touchedAt;
    /// <summary>
    /// Where the step's own clock starts; share holds and ended pauses move it forward.
    /// </summary>
    private DateTimeOffset _ownFrom;
    /// <summary>
    /// Share hold in force; while true, each Touch also moves the own clock.
    /// </summary>
    private bool _held;
    /// <summary>
    /// Review is waiting for its clip; the deadline then ignores both clocks.
    /// </summary>
    private bool _waiting;
    /// <summary>
    /// Start of an AI choice details view; while set, both clocks start no earlier than HoldLimit
    /// after it.
    /// </summary>
    private DateTimeOffset? _detailsAt;
    private FlowSession? _session;
    /// <summary>
    /// While true, Doubled doubles every timeout except Get ready's.
    /// </summary>
    private bool _attended;
    private bool _disposed;
    private readonly object _gate = new object();

    public FlowRunner(TimeProvider time, ILogger<FlowRunner> log)
    {
        _time = time;
        _log = log;
        // Created stopped; Arm sets its due time each time, and the infinite period keeps it
        // one-shot.
        _timer = time.CreateTimer(_ => OnTimer(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Raised after each state change, outside the lock; the args carry the session that ended with
    /// that change, or null.
    /// </summary>
    public event EventHandler<FlowChangedEventArgs>? Changed;

    public StudioDesignChoice? Design
    {
        get
        {
            lock (_gate)
            {
                return _loaded?.Design;
            }
        }
    }

    public StudioFlowStep? Step
    {
        get
        {
            lock (_gate)
            {
                return _step;
            }
        }
    }

    public FlowSession? Session
    {
        get
        {
            lock (_gate)
            {
                return _session;
            }
        }
    }

    /// <summary>
    /// True once a design is loaded and no session runs, which is also when Load accepts a new
    /// design.
    /// </summary>
    public bool BetweenSessions
    {
        get
        {
            lock (_gate)
            {
                return _loaded != null && _session == null;
            }
        }
    }

    public bool Attended
    {
        get
        {
            lock (_gate)
            {
                return _attended;
            }
        }
        set
        {
            lock (_gate)
            {
                if (_attended == value)
                {
                    return;
                }
                // Doubled reads this flag, so the timer is re-armed at once for the new length;
                // Changed is raised even when nothing is loaded.
                _attended = value;
                if (!_disposed && _loaded != null)
                {
                    Arm(_loaded);
                }
            }
            Raise(null);
        }
    }

    /// <summary>
    /// Length of the shorter of the step's own and idle timeouts, ignoring holds and when each
    /// clock started; TimesOutAt gives the actual moment.
    /// </summary>
    public TimeSpan? EffectiveTimeout
    {
        get
        {
            lock (_gate)
            {
                return _loaded != null && _step != null ? Earlier(OwnTimeout(), IdleTimeout(_loaded)) : null;
            }
        }
    }

    public DateTimeOffset? TimesOutAt
    {
        get
        {
            lock (_gate)
            {
                return _loaded != null && _step != null ? Deadline(_loaded) : null;
            }
        }
    }

    public bool CanRetake
    {
        get
        {
            lock (_gate)
            {
                return _loaded != null && CanRetakeLocked(_loaded);
            }
        }
    }

    public static int PhotosPerSession(StudioTakePhotosSettings takePhotos, int printWindows)
    {
        ArgumentNullException.ThrowIfNull(takePhotos);
        return PhotosPerSession(takePhotos.Mode, printWindows);
    }

    /// <summary>
    /// Photo count for a take mode and a print's window count: boomerang, video and slowmo take 1,
    /// gif at least 2 (a one-window print in gif takes 2), any other mode one per window.
    /// printWindows below 1 throws.
    /// </summary>
    public static int PhotosPerSession(string mode, int printWindows)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(printWindows, 1);
        return mode switch
        {
            "boomerang" or "video" or "slowmo" => 1,
            "gif" => Math.Max(printWindows, 2),
            _ => printWindows,
        };
    }

    /// <summary>
    /// Swaps in a design and puts the flow at its Start step with fresh clocks. Loaded is built
    /// before the lock, so a design that can't start throws without touching the current one;
    /// returns false, changing nothing, once disposed or while a session runs.
    /// </summary>
    public bool Load(StudioDesignChoice design)
    {
        ArgumentNullException.ThrowIfNull(design);
        var loaded = new Loaded(design);
        lock (_gate)
        {
            if (_disposed || _session != null)
            {
                return false;
            }
            _loaded = loaded;
            _step = loaded.Start;
            _enteredAt = _touchedAt = _ownFrom = _time.GetUtcNow();
            _held = _waiting = false;
            _detailsAt = null;
            Arm(loaded);
        }
        _log.LogInformation("Capture: the guest flow runs preset {PresetId} ({Source})", loaded.Preset.Files.Studio.PresetId, design.Source);
        Raise(null);
        return true;
    }

    /// <summary>
    /// Starts a session from Start, either by a tap on elementId (with item for an options element)
    /// or, with elementId null, by a tap anywhere; plainStart asks for a start from Start's plain
    /// screen. StartChoicesLocked makes the session and moves it on.
    /// </summary>
    public bool Start(CaptureChoiceOffer offer, string? elementId = null, string? item = null, bool plainStart = false)
    {
        ArgumentNullException.ThrowIfNull(offer);
        FlowSession? ended;
        lock (_gate)
        {
            if (_disposed || _loaded == null || !StartChoicesLocked(_loaded, offer, elementId, item, plainStart, out ended))
            {
                return false;
            }
        }
        Raise(ended);
        return true;
    }

    /// <summary>
    /// Handles a tap on the current Choose screen. A canRun that differs from the offer's replaces
    /// the offer's CanRun before the tap is checked, and that change stays even when the tap is
    /// then refused. An accepted tap is merged into the session's choices and the flow moves past
    /// this screen.
    /// </summary>
    public bool Choose(string screenId, string elementId, string? item = null, CameraModes? canRun = null)
    {
        ArgumentNullException.ThrowIfNull(screenId);
        ArgumentNullException.ThrowIfNull(elementId);
        FlowSession? ended;
        lock (_gate)
        {
            if (!IsAt(screenId, out var loaded) || _step.Kind != "choose")
            {
                return false;
            }
            if (canRun is { } modes && _session!.Offer.CanRun != modes)
            {
                _session = _session with { Offer = _session.Offer with { CanRun = modes } };
            }
            var screen = StudioScreenKey.ChooseScreen(screenId);
            if (!TapLocked(loaded, _session!.Offer, screen, elementId, item, _session.Mode, out var sets))
            {
                return false;
            }
            ApplyLocked(loaded, new CaptureChoiceTap(screen, elementId, item), sets);
            // ChooseIndexOf finds this step by reference, so MoveOnLocked resumes from the screen
            // after it.
            ended = MoveOnLocked(loaded, loaded.ChooseIndexOf(_step));
        }
        Raise(ended);
        return true;
    }

    /// <summary>
    /// Follows one of the current step's named outcomes. Start and Choose move only through Start
    /// and Choose, and camera_lost only through CameraLost, which knows how many shots were taken;
    /// an outcome the step doesn't list is refused.
    /// </summary>
    public bool Next(string stepId, string outcome)
    {
        ArgumentNullException.ThrowIfNull(stepId);
        ArgumentNullException.ThrowIfNull(outcome);
        FlowSession? ended;
        lock (_gate)
        {
            if (!IsAt(stepId, out var loaded)
                || _step.Kind is "start" or "choose"
                || string.Equals(outcome, "camera_lost", StringComparison.Ordinal)
                || !_step.Next.TryGetValue(outcome, out var target))
            {
                return false;
            }
            ended = MoveTo(loaded, target, CaptureStepExit.Next, outcome);
        }
        Raise(ended);
        return true;
    }

    public bool CameraLost(string stepId, int shotsTaken)
    {
        ArgumentNullException.ThrowIfNull(stepId);
        ArgumentOutOfRangeException.ThrowIfNegative(shotsTaken);
        FlowSession? ended;
        lock (_gate)
        {
            if (!IsAt(stepId, out var loaded) || _step.Kind != "take_photos")
            {
                return false;
            }
            // With no shot taken the session has nothing to keep and returns to Start, which ends
            // it; otherwise the step's camera_lost branch is taken, and a missing branch makes
            // MoveTo fall back to Start.
            var target = shotsTaken > 0 ? _step.Next.GetValueOrDefault("camera_lost") : loaded.Start.Id;
            ended = MoveTo(loaded, target, CaptureStepExit.Next, "camera_lost");
        }
        Raise(ended);
        return true;
    }

    /// <summary>
    /// Uses one retake. On Take photos (its quick view) only a single numbered shot can be retaken
    /// and the step stays; on Review a null shot retakes all photos, and the flow returns to Take
    /// photos with ShotsToTake set.
    /// </summary>
    public bool Retake(string stepId, int? shot)
    {
        ArgumentNullException.ThrowIfNull(stepId);
        FlowSession? ended = null;
        lock (_gate)
        {
            if (!IsAt(stepId, out var loaded) || !CanRetakeLocked(loaded))
            {
                return false;
            }
            var session = _session!;
            // Comparisons with a null shot are false, so null passes here; a number outside 1 to
            // Photos is refused.
            if (shot < 1 || shot > session.Photos)
            {
                return false;
            }
            // A null RetakesLeft stays null after the subtraction, so the session's count stays
            // unset; a number was already checked to be above 0.
            var retakesLeft = session.RetakesLeft - 1;
            if (_step.Kind == "take_photos")
            {
                if (shot == null)
                {
                    return false;
                }
                _session = session with { RetakesLeft = retakesLeft };
                _log.LogDebug("Capture: session {SessionId} retakes photo {Shot} from the quick view", session.Id, shot);
            }
            else
            {
                _session = session with
                {
                    RetakesLeft = retakesLeft,
                    ShotsToTake = shot is { } one ? new[] { one } : AllShots(session.Photos),
                };
                ended = MoveTo(loaded, loaded.TakePhotos.Id, CaptureStepExit.Retake);
            }
        }
        Raise(ended);
        return true;
    }

    /// <summary>
    /// Records guest activity: it restarts the idle clock and, during a share hold, moves the own
    /// clock too. The timer is re-armed and Changed raised only when that moves the deadline.
    /// </summary>
    public void Touch()
    {
        lock (_gate)
        {
            if (_disposed || _loaded == null || _step == null)
            {
                return;
            }
            var before = Deadline(_loaded);
            _touchedAt = _time.GetUtcNow();
            if (_held)
            {
                HoldOn(_touchedAt);
            }
            // During a clip wait the deadline ignores both clocks, so a touch then changes nothing
            // and raises no event.
            if (Deadline(_loaded) == before)
            {
                return;
            }
            Arm(_loaded);
        }
        Raise(null);
    }

    /// <summary>
    /// Holds or releases the current step: on AI choice it pauses the clocks for the details view,
    /// on Share it lets touches move the own clock. A share release, or a share hold that doesn't
    /// move the deadline, still returns true but raises nothing.
    /// </summary>
    public bool Hold(string stepId, bool on)
    {
        ArgumentNullException.ThrowIfNull(stepId);
        lock (_gate)
        {
            if (!IsAt(stepId, out var loaded) || _step.Kind is not ("share" or "ai_choice"))
            {
                return false;
            }
            if (_step.Kind == "ai_choice")
            {
                HoldDetailsLocked(loaded, on);
            }
            else if (!HoldShareLocked(loaded, on))
            {
                return true;
            }
        }
        Raise(null);
        return true;
    }

    /// <summary>
    /// Takes the guest's answer on the AI choice screen. Make records consent when the session has
    /// an AI choice and the offer carries consent words, then goes to Start's default target;
    /// Cancel returns to Start, ending the session.
    /// </summary>
    public bool AnswerAi(string stepId, bool make)
    {
        ArgumentNullException.ThrowIfNull(stepId);
        FlowSession? ended;
        lock (_gate)
        {
            if (!IsAt(stepId, out var loaded) || _step.Kind != "ai_choice")
            {
                return false;
            }
            var session = _session;
            _log.LogInformation("Capture: session {SessionId}'s guest tapped {Answer} on the AI choice screen", session?.Id, make ? "Make" : "Cancel");
            if (make && session?.AiChoice is { } answer && session.Offer?.AiConsent is { } consent)
            {
                _session = session with { AiConsent = AiConsentRecord.At(session.Id, consent.Version, _time.GetUtcNow(), answer.Photo, answer.Video) };
            }
            ended = make
                ? MoveTo(loaded, Default(loaded.Start), CaptureStepExit.Next, "make")
                : MoveTo(loaded, loaded.Start.Id, CaptureStepExit.Next, "cancel");
        }
        Raise(ended);
        return true;
    }

    /// <summary>
    /// Sets the share hold flag; turning it on counts as a touch and restarts the own clock through
    /// HoldOn. Returns whether the deadline moved, that is, whether the caller must raise Changed.
    /// </summary>
    private bool HoldShareLocked(Loaded loaded, bool on)
    {
        _held = on;
        if (!on)
        {
            return false;
        }
        var before = Deadline(loaded);
        _touchedAt = _time.GetUtcNow();
        HoldOn(_touchedAt);
        if (Deadline(loaded) == before)
        {
            return false;
        }
        Arm(loaded);
        return true;
    }

    /// <summary>
    /// On, keeps only the first moment of the details view, so repeated holds don't lengthen the
    /// pause; off, ends the pause and restarts both clocks from now. Either way the timer is
    /// re-armed for the new deadline.
    /// </summary>
    private void HoldDetailsLocked(Loaded loaded, bool on)
    {
        var now = _time.GetUtcNow();
        if (on)
        {
            _detailsAt ??= now;
        }
        else
        {
            _detailsAt = null;
            _touchedAt = _ownFrom = now;
        }
        Arm(loaded);
    }

    /// <summary>
    /// Makes Review wait for its clip: while on, the step times out only HoldLimit after it was
    /// entered; turning it off restarts both clocks from now. Asking for the state already set
    /// returns true with no event.
    /// </summary>
    public bool WaitForClip(string stepId, bool on)
    {
        ArgumentNullException.ThrowIfNull(stepId);
        lock (_gate)
        {
            if (!IsAt(stepId, out var loaded) || _step.Kind != "review")
            {
                return false;
            }
            if (_waiting == on)
            {
                return true;
            }
            _waiting = on;
            if (!on)
            {
                _touchedAt = _ownFrom = _time.GetUtcNow();
            }
            Arm(loaded);
        }
        Raise(null);
        return true;
    }

    /// <summary>
    /// Ends the running session by moving to Start with a Cancel exit; without a session it returns
    /// false.
    /// </summary>
    public bool Cancel()
    {
        FlowSession? ended;
        lock (_gate)
        {
            if (_disposed || _loaded == null || _session == null)
            {
                return false;
            }
            ended = MoveTo(_loaded, _loaded.Start.Id, CaptureStepExit.Cancel);
        }
        Raise(ended);
        return true;
    }

    /// <summary>
    /// The flag is set under the lock, so a timer callback waiting on the lock returns once it gets
    /// in; the timer is disposed outside the lock.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
        }
        _timer.Dispose();
    }

    /// <summary>
    /// True when the runner is live, loaded and on the step named stepId, compared ordinally;
    /// callers rely on _step being non-null after a true result. Call only under the lock.
    /// </summary>
    [MemberNotNullWhen(true, nameof(_step))]
    private bool IsAt(string stepId, [NotNullWhen(true)] out Loaded? loaded)
    {
        loaded = _loaded;
        return !_disposed && loaded != null && _step != null && string.Equals(_step.Id, stepId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Checks the start tap and creates the session. A tap anywhere needs the offer to accept one
    /// on Start's design in the take mode; a named element goes through TapLocked. The session
    /// begins with the Take photos mode, look and retake count and no choices, the tap's sets are
    /// then applied, and MoveOnLocked(-1) looks from the first Choose screen.
    /// </summary>
    private bool StartChoicesLocked(Loaded loaded, CaptureChoiceOffer offer, string? elementId, string? item, bool plainStart, out FlowSession? ended)
    {
        ended = null;
        if (_session != null)
        {
            return false;
        }
        if (!loaded.RunsChoices)
        {
            _log.LogError("Capture: preset {PresetId} was read as version 1, which the booth no longer runs; no session starts", loaded.Preset.Files.Studio.PresetId);
            return false;
        }
        var screen = StudioScreenKey.Step("start");
        // A plain start counts only for a tap anywhere, and it skips Start's design, so the offer
        // is checked with no design.
        plainStart &= elementId == null;
        var design = plainStart ? null : loaded.Preset.Screens.Design(screen, offer.Orientation);
        var takePhotos = loaded.TakePhotosSettings;
        var sets = StudioChoiceSets.None;
        if (elementId == null)
        {
            if (!offer.StartsOnAnyTap(design, takePhotos.Mode))
            {
                _log.LogWarning("Capture: a tap anywhere on a Start that doesn't start on one; no session starts");
                return false;
            }
        }
        else if (!TapLocked(loaded, offer, screen, elementId, item, takePhotos.Mode, out sets))
        {
            return false;
        }
        // Choices starts as None and is filled only by ApplyLocked, so the tap's sets are merged
        // once.
        _session = new FlowSession(Guid.NewGuid().ToString("N"), _time.GetUtcNow(), loaded.Snapshot, takePhotos.Mode, takePhotos.Look, 0, [], takePhotos.Retakes, [], null, null)
        {
            Choices = StudioChoiceSets.None,
            Offer = offer,
        };
        if (elementId == null)
        {
            if (plainStart)
            {
                _log.LogWarning("Capture: session {SessionId} started from Start's plain screen: its design couldn't be drawn", _session.Id);
            }
            else if (design?.TapAnywhere != null)
            {
                _log.LogInformation("Capture: session {SessionId} started by a tap anywhere", _session.Id);
            }
            else
            {
                _log.LogWarning("Capture: session {SessionId} started by a tap anywhere: Start has nothing else to tap", _session.Id);
            }
        }
        else
        {
            _log.LogInformation("Capture: session {SessionId} started", _session.Id);
            ApplyLocked(loaded, new CaptureChoiceTap(screen, elementId, item), sets);
        }
        ended = MoveOnLocked(loaded, -1);
        return true;
    }

    /// <summary>
    /// Finds what a tap on elementId sets and whether it counts: a start or choose button tapped
    /// with no item, or an options element whose choice lists item among the offer's items. It is
    /// then refused, with sets emptied, when the element is faded, its print makes no clip, its AI
    /// video can't be made or its mode is dimmed; a print the design hasn't got is refused too. An
    /// accepted tap has its AI value adjusted for the offer.
    /// </summary>
    private bool TapLocked(Loaded loaded, CaptureChoiceOffer offer, StudioScreenKey screen, string elementId, string? item, string mode, out StudioChoiceSets sets)
    {
        var element = loaded.ElementOn(screen, elementId);
        switch (element)
        {
            case StudioButtonElement { Action: "start" or "choose" } button when item == null:
                sets = button.Sets ?? StudioChoiceSets.None;
                break;
            case StudioSmartElement { Kind: "options", Choice: { } choice } smart
                when item != null && offer.Items(smart).Contains(item, StringComparer.Ordinal):
                sets = StudioChoiceSets.Of(choice, item);
                break;
            default:
                _log.LogWarning("Capture: {Screen} has no '{ElementId}' ({Item}) to tap; the tap changes nothing", screen, elementId, item ?? "a button");
                sets = StudioChoiceSets.None;
                return false;
        }
        if (CaptureChoiceOffer.Fades(element))
        {
            _log.LogInformation("Capture: '{ElementId}' on {Screen} sets a choice this booth doesn't know; it is faded and the tap changes nothing", elementId, screen);
            sets = StudioChoiceSets.None;
            return false;
        }
        if (offer.PrintMakesNoClip(element))
        {
            _log.LogInformation("Capture: '{ElementId}' on {Screen} sets AI video {Video} with print {PrintId}, which isn't a 4x6 with one photo; it is dimmed and the tap changes nothing", elementId, screen, sets.Video, sets.Print);
            sets = StudioChoiceSets.None;
            return false;
        }
        if (offer.LacksVideo(element))
        {
            _log.LogInformation("Capture: '{ElementId}' on {Screen} sets AI video {Video}, which the event can't make now; it is dimmed and the tap changes nothing", elementId, screen, sets.Video);
            sets = StudioChoiceSets.None;
            return false;
        }
        if (offer.Dims(element, item, mode))
        {
            _log.LogInformation("Capture: '{ElementId}'{Item} on {Screen} takes {Mode}, which the camera can't run now; it is dimmed and the tap changes nothing", elementId, item == null ? string.Empty : " (" + item + ")", screen, sets.Mode ?? mode);
            sets = StudioChoiceSets.None;
            return false;
        }
        if (sets.Print is { } printId && loaded.Preset.TryPrintFor(printId) == null)
        {
            _log.LogWarning("Capture: '{ElementId}' on {Screen} names print {PrintId}, which the design running now hasn't got; the tap changes nothing", elementId, screen, printId);
            return false;
        }
        sets = sets with { Ai = CaptureSessionAi.ForTap(sets.Ai, offer, _log) };
        return true;
    }

    /// <summary>
    /// Merges the tap's sets into the choices with Then and appends the tap; mode and look fall
    /// back to the Take photos settings while no choice sets them, but AiStyle follows the choices
    /// as they stand, null included.
    /// </summary>
    private void ApplyLocked(Loaded loaded, CaptureChoiceTap tap, StudioChoiceSets sets)
    {
        var session = _session!;
        var choices = session.Choices.Then(sets);
        var takePhotos = loaded.TakePhotosSettings;
        _session = session with
        {
            Mode = choices.Mode ?? takePhotos.Mode,
            Look = choices.Look ?? takePhotos.Look,
            AiStyle = choices.Ai,
            Choices = choices,
            Taps = [.. session.Taps, tap],
        };
        _log.LogInformation(
            "Capture: session {SessionId}'s guest tapped '{ElementId}'{Item} on {Screen}: print {PrintId}, look {Look}, AI {Ai}, mode {Mode}, AI video {Video}",
            session.Id, tap.Element, tap.Item == null ? string.Empty : " (" + tap.Item + ")", tap.Screen,
            sets.Print ?? "kept", sets.Look ?? "kept", sets.Ai ?? "kept", sets.Mode ?? "kept", sets.Video ?? "kept");
    }

    /// <summary>
    /// Moves to the first Choose screen after index after on which the offer shows something to tap
    /// in the session's mode, logging each screen passed over. With none left, the choices are
    /// fixed and the flow goes to the AI choice step when FixLocked left a question, else to
    /// Start's default target.
    /// </summary>
    private FlowSession? MoveOnLocked(Loaded loaded, int after)
    {
        var session = _session!;
        var offer = session.Offer;
        for (var i = after + 1; i < loaded.ChooseSteps.Count; i++)
        {
            var step = loaded.ChooseSteps[i];
            if (offer.HasTap(loaded.Preset.Screens.Design(StudioScreenKey.ChooseScreen(step.Id), offer.Orientation), session.Mode))
            {
                return MoveToStep(loaded, step, CaptureStepExit.Next, "default");
            }
            _log.LogWarning("Capture: Choose screen '{ScreenId}' has nothing to tap for session {SessionId}; it is passed over", step.Id, session.Id);
        }
        FixLocked(loaded);
        return _session!.AiChoice == null
            ? MoveTo(loaded, Default(loaded.Start), CaptureStepExit.Next, "default")
            : MoveToStep(loaded, StudioFlowStep.AiChoice, CaptureStepExit.Next, "default");
    }

    /// <summary>
    /// Settles the session's photo count, shots and AI values from its print and mode. The print's
    /// Shots go through PhotosPerSession, the consent answer decides AI style and video, and
    /// AiChoice keeps the answer only when it asks the guest, which MoveOnLocked reads next. The
    /// other checks only log.
    /// </summary>
    private void FixLocked(Loaded loaded)
    {
        var session = _session!;
        var takePhotos = loaded.TakePhotosSettings;
        var print = loaded.Preset.PrintFor(session.PrintId).Design;
        var windows = print.Shots;
        var photos = PhotosPerSession(session.Mode, windows);
        // Warns only when no print was chosen and the mode takes one, so the event's print set the
        // count and it differs from the flow's Photos; e.g. Photos 3 with a four-window print
        // takes 4.
        if (session.PrintId == null && StudioTakeModes.TakesPrint(session.Mode) && takePhotos.Photos is { } asked && asked != windows)
        {
            _log.LogWarning("Capture: the flow takes {Asked} photos but the print has windows for {Windows}; the session takes {Photos}", asked, windows, photos);
        }
        var video = session.Choices?.Video;
        if (video != null && CaptureSessionAi.VideoFor(video, session.Mode, print, session.AiStyle) == null)
        {
            _log.LogInformation("Capture: session {SessionId}'s guest tapped AI video {Video}, but the session is {Mode} with print {PrintId} and AI {Ai}; it makes no AI video",
                session.Id, video, session.Mode, session.PrintId ?? "the event's", session.AiStyle ?? "the event's");
        }
        // The consent check counts the print's photo window elements, not its Shots value.
        var answer = CaptureAiConsent.For(
            session.Offer?.ConsentManifest() ?? _noConsent,
            new AiConsentSession(session.Mode, print.Elements.OfType<StudioPhotoWindowElement>().Count(), session.AiStyle, video));
        if (!answer.Photo && !string.Equals(session.AiStyle, "off", StringComparison.Ordinal))
        {
            _log.LogInformation("Capture: session {SessionId} makes no AI photo (AI {Ai}; the AI choice words {Words}); its AI style is off",
                session.Id, session.AiStyle ?? "the event's", session.Offer?.AiConsent == null ? "aren't synced" : "are synced");
        }
        if (video != null && answer.AiVideo == null && session.Offer?.AiConsent == null)
        {
            _log.LogInformation("Capture: session {SessionId}'s AI video {Video} is dropped: the event's AI choice words aren't synced", session.Id, video);
        }
        // ShotsToTake is reset to every shot, e.g. [1, 2, 3, 4] for four photos.
        _session = session with
        {
            Photos = photos,
            ShotsToTake = AllShots(photos),
            AiStyle = answer.AiStyle,
            AiVideo = answer.AiVideo,
            AiChoice = answer.Asks ? answer : null,
        };
        _log.LogInformation("Capture: session {SessionId}'s choices are fixed: {Mode}, print {PrintId}, look {Look}, AI {Ai}, AI video {AiVideo}, {Photos} photo(s)",
            session.Id, session.Mode, session.PrintId ?? "the event's", session.Look, answer.AiStyle ?? "the event's", answer.AiVideo ?? "none", photos);
    }

    /// <summary>
    /// Resolves targetId among the loaded steps; a null or unknown id is logged and sent to Start,
    /// which ends any running session.
    /// </summary>
    private FlowSession? MoveTo(Loaded loaded, string? targetId, CaptureStepExit exit, string? outcome = null)
    {
        var from = _step;
        if (targetId == null || !loaded.Steps.TryGetValue(targetId, out var target))
        {
            _log.LogError("Capture: step {StepId} has no step '{Target}' to go to; back to Start", from?.Id, targetId);
            target = loaded.Start;
        }
        return MoveToStep(loaded, target, exit, outcome);
    }

    /// <summary>
    /// The one place the step changes. It appends the step being left to the session's history,
    /// restarts every clock and clears holds, ends the session when the target is Start, and passes
    /// straight through a Get ready set to 0 seconds. Returns the ended session, if any, for
    /// Changed.
    /// </summary>
    private FlowSession? MoveToStep(Loaded loaded, StudioFlowStep target, CaptureStepExit exit, string? outcome)
    {
        var from = _step!;
        var now = _time.GetUtcNow();
        // Time on Start isn't recorded, so a session's history begins with the step after Start.
        if (_session != null && from.Kind != "start")
        {
            // Whole milliseconds, truncated: 1.9 ms is stored as 1.
            var millis = (now - _enteredAt).Ticks / TimeSpan.TicksPerMillisecond;
            _session = _session with
            {
                Steps = [.. _session.Steps, new CaptureStepEntry(from.Id, from.Kind, _enteredAt, exit, millis, outcome)],
            };
        }
        _step = target;
        _enteredAt = _touchedAt = _ownFrom = now;
        _held = _waiting = false;
        _detailsAt = null;
        FlowSession? ended = null;
        // Reaching Start is what ends a session; the ended copy carries EndedAt and _session
        // becomes null.
        if (target.Kind == "start" && _session != null)
        {
            ended = _session with { EndedAt = now };
            _session = null;
            _log.LogInformation("Capture: session {SessionId} ended after {Steps} step(s), leaving {Last} by {Exit}", ended.Id, ended.Steps.Count, from.Id, exit);
        }
        else
        {
            // A zero-second Get ready is logged with a near-zero time and left at once through its
            // default outcome; that call arms the timer, hence the early return.
            if (target.Settings is StudioGetReadySettings { Seconds: 0 })
            {
                return MoveTo(loaded, Default(target), CaptureStepExit.Next, "default");
            }
            _log.LogDebug("Capture: session {SessionId} left {From} by {Exit} for {To}", _session?.Id, from.Id, exit, target.Id);
        }
        Arm(loaded);
        return ended;
    }

    /// <summary>
    /// Timer callback. The timer can fire before the deadline, for instance after the deadline
    /// moved, so the deadline is read again: not yet due re-arms, no deadline does nothing. When
    /// due, whichever of the own and idle clocks ends first picks the handler, the own one winning
    /// a tie; Review always takes the own handler, and an idle timeout returns to Start.
    /// </summary>
    private void OnTimer()
    {
        FlowSession? ended;
        lock (_gate)
        {
            var loaded = _loaded;
            if (_disposed || loaded == null || _step == null)
            {
                return;
            }
            var ownAt = _ownFrom + OwnTimeout();
            var idleAt = _touchedAt + IdleTimeout(loaded);
            var deadline = Deadline(loaded);
            if (deadline == null)
            {
                return;
            }
            if (_time.GetUtcNow() < deadline)
            {
                Arm(loaded);
                return;
            }
            var ownFirst = ownAt.HasValue && (!idleAt.HasValue || ownAt <= idleAt);
            ended = ownFirst || _step.Kind == "review"
                ? OnOwnTimeout(loaded, _step)
                : MoveTo(loaded, loaded.Start.Id, CaptureStepExit.Timeout);
        }
        Raise(ended);
    }

    /// <summary>
    /// Own timeout by kind: Choose and AI choice give up and return to Start; Get ready and Thank
    /// you finish through their default outcome as a normal Next; other steps take their default
    /// outcome recorded as a timeout.
    /// </summary>
    private FlowSession? OnOwnTimeout(Loaded loaded, StudioFlowStep step) => step.Kind switch
    {
        "choose" or "ai_choice" => MoveTo(loaded, loaded.Start.Id, CaptureStepExit.Timeout),
        "get_ready" or "thank_you" => MoveTo(loaded, Default(step), CaptureStepExit.Next, "default"),
        _ => MoveTo(loaded, Default(step), CaptureStepExit.Timeout),
    };

    /// <summary>
    /// Length of the current step's own clock from its settings; every kind but Get ready doubles
    /// while attended, and other settings have none. Needs _step set.
    /// </summary>
    private TimeSpan? OwnTimeout() => _step!.Settings switch
    {
        StudioChooseStepSettings choose => Doubled(choose.TimeoutSeconds),
        StudioAiChoiceSettings aiChoice => Doubled(aiChoice.TimeoutSeconds),
        StudioGetReadySettings getReady => TimeSpan.FromSeconds((long)getReady.Seconds),
        StudioReviewSettings review => Doubled(review.Seconds),
        StudioShareSettings share => Doubled(share.TimeoutSeconds),
        StudioThankYouSettings thankYou => Doubled(thankYou.Seconds),
        _ => null,
    };

    /// <summary>
    /// The idle clock applies only to steps that wait on the guest, and only when Start's
    /// IdleSeconds is positive; e.g. 30 gives 60 s while attended.
    /// </summary>
    private TimeSpan? IdleTimeout(Loaded loaded)
    {
        if (!IsWaiting(_step!.Kind) || loaded.IdleSeconds <= 0)
        {
            return null;
        }
        return Doubled(loaded.IdleSeconds);
    }

    private TimeSpan Doubled(int seconds) => TimeSpan.FromSeconds((long)(_attended ? seconds * 2 : seconds));

    /// <summary>
    /// The step's timeout moment: the earlier of ownFrom plus the own timeout and touchedAt plus
    /// the idle timeout, either of which may be absent. A clip wait replaces both with HoldLimit
    /// after entry. A details hold starts both clocks no earlier than HoldLimit after it began:
    /// held at 0:10 with ownFrom 0:00 and a 30 s own timeout, the own clock ends at 2:10 + 0:30 =
    /// 2:40.
    /// </summary>
    private DateTimeOffset? Deadline(Loaded loaded)
    {
        if (_waiting)
        {
            return _enteredAt + HoldLimit;
        }
        if (_detailsAt is { } detailsAt)
        {
            var held = detailsAt + HoldLimit;
            return Earlier(Later(_ownFrom, held) + OwnTimeout(), Later(_touchedAt, held) + IdleTimeout(loaded));
        }
        return Earlier(_ownFrom + OwnTimeout(), _touchedAt + IdleTimeout(loaded));
    }

    /// <summary>
    /// Moves the own clock's start to now but never backwards and never past HoldLimit after entry,
    /// so the own deadline lands no later than HoldLimit plus the own timeout after the step began.
    /// </summary>
    private void HoldOn(DateTimeOffset now)
    {
        var limit = _enteredAt + HoldLimit;
        var from = now < limit ? now : limit;
        if (from > _ownFrom)
        {
            _ownFrom = from;
        }
    }

    /// <summary>
    /// Points the one-shot timer at the deadline, waiting at least 1 ms; with no step or no
    /// deadline the timer is stopped.
    /// </summary>
    private void Arm(Loaded loaded)
    {
        var deadline = _step != null ? Deadline(loaded) : null;
        var wait = deadline is { } at ? Max(at - _time.GetUtcNow(), _shortestWait) : Timeout.InfiniteTimeSpan;
        _timer.Change(wait, Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// A retake needs a session whose RetakesLeft is null or above 0, on Review, or on Take photos
    /// when its quick view lasts more than 0 seconds.
    /// </summary>
    private bool CanRetakeLocked(Loaded loaded)
    {
        var session = _session;
        return session != null && session.RetakesLeft is null or > 0
            && _step != null
            && (_step.Kind == "review" || _step.Kind == "take_photos" && loaded.TakePhotosSettings.QuickViewSeconds > 0);
    }

    /// <summary>
    /// Handler exceptions are logged and kept from the caller, whose change is already made;
    /// callers invoke this outside the lock.
    /// </summary>
    private void Raise(FlowSession? ended)
    {
        try
        {
            Changed?.Invoke(this, new FlowChangedEventArgs(ended));
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Capture: a guest flow change's handler failed");
        }
    }

    /// <summary>
    /// Steps that wait on the guest and so have an idle clock.
    /// </summary>
    private static bool IsWaiting(string kind) =>
        kind is "disclaimer" or "choose" or "ai_choice" or "review" or "share";

    /// <summary>
    /// Target of a step's default outcome, or null, which MoveTo sends to Start.
    /// </summary>
    private static string? Default(StudioFlowStep step) => step.Next.GetValueOrDefault("default");

    private static int[] AllShots(int photos) => Enumerable.Range(1, photos).ToArray();

    /// <summary>
    /// Earlier of two optional spans, where a missing one loses: null and 5 s give 5 s; both null
    /// give null.
    /// </summary>
    private static TimeSpan? Earlier(TimeSpan? a, TimeSpan? b)
    {
        if (!a.HasValue)
        {
            return b;
        }
        if (!b.HasValue)
        {
            return a;
        }
        return a < b ? a : b;
    }

    private static DateTimeOffset? Earlier(DateTimeOffset? a, DateTimeOffset? b)
    {
        if (!a.HasValue)
        {
            return b;
        }
        if (!b.HasValue)
        {
            return a;
        }
        return a < b ? a : b;
    }

    private static DateTimeOffset Later(DateTimeOffset a, DateTimeOffset b) => a > b ? a : b;

    private static TimeSpan Max(TimeSpan a, TimeSpan b) => a > b ? a : b;

    /// <summary>
    /// Read-only view of a design built once per Load: it checks the preset, indexes its steps and
    /// keeps what the runner reads on each call. Throws ArgumentException for a design with no
    /// preset, no Start step or no Take photos step.
    /// </summary>
    private sealed class Loaded
    {
        public Loaded(StudioDesignChoice design)
        {
            Design = design;
            Preset = design.Preset ?? throw new ArgumentException("This design can't start.", nameof(design));
            foreach (var step in Preset.Flow.Steps)
            {
                // TryAdd keeps the first step for each id, so MoveTo finds only that one.
                Steps.TryAdd(step.Id, step);
            }
            Start = Preset.Flow.Steps.FirstOrDefault(step => step.Kind == "start")
                ?? throw new ArgumentException("The flow has no Start step.", nameof(design));
            TakePhotos = Preset.Flow.Steps.FirstOrDefault(step => step.Kind == "take_photos")
                ?? throw new ArgumentException("The flow has no Take photos step.", nameof(design));
            // A Take photos step without its settings type gets default settings, so mode, look
            // and retakes can be read regardless.
            TakePhotosSettings = TakePhotos.Settings as StudioTakePhotosSettings ?? new StudioTakePhotosSettings();
            IdleSeconds = (Start.Settings as StudioStartSettings ?? new StudioStartSettings()).IdleSeconds;
            RunsChoices = Preset.RunsChoices;
            // Choose steps are built from the Choose screens rather than found in the flow, and
            // only when the preset runs choices; without that, StartChoicesLocked refuses every
            // start.
            ChooseSteps = RunsChoices
                ? [.. Preset.Screens.Choose.Select(StudioFlowStep.ForChooseScreen)]
                : [];
            var studio = Preset.Files.Studio;
            // Ids and design versions of the studio parts, handed to each session this design
            // starts.
            Snapshot = new CaptureStudioSnapshot(studio.PresetId, design.Source, Part(studio.Flow), Part(studio.Screens), Part(studio.Print), Part(studio.Overlay));
        }

        public Dictionary<string, StudioFlowStep> Steps { get; } = new Dictionary<string, StudioFlowStep>(StringComparer.Ordinal);

        public StudioDesignChoice Design { get; }

        public StudioPreset Preset { get; }

        public StudioFlowStep Start { get; }

        public StudioFlowStep TakePhotos { get; }

        public StudioTakePhotosSettings TakePhotosSettings { get; }

        public int IdleSeconds { get; }

        public bool RunsChoices { get; }

        public IReadOnlyList<StudioFlowStep> ChooseSteps { get; }

        public CaptureStudioSnapshot Snapshot { get; }

        /// <summary>
        /// Matches by reference, so only the step objects held in ChooseSteps are found; any other
        /// step gives -1.
        /// </summary>
        public int ChooseIndexOf(StudioFlowStep step)
        {
            for (var i = 0; i < ChooseSteps.Count; i++)
            {
                if (ReferenceEquals(ChooseSteps[i], step))
                {
                    return i;
                }
            }
            return -1;
        }

        public StudioElement? ElementOn(StudioScreenKey screen, string elementId) => Preset.Screens.ElementOn(screen, elementId);

        private static CaptureStudioPart Part(SyncStudioPart part) => new CaptureStudioPart(part.Id, part.DesignVersion);
    }
}
