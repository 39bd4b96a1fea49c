using CommunityToolkit.Mvvm.ComponentModel;
using SysaVan.Booth.Services.Capture;
using SysaVan.Booth.Services.Capture.Flow;
using SysaVan.Booth.Services.Capture.Kiosk;
using SysaVan.Booth.Services.Capture.Session;
using System.Threading;
using System.Windows.Threading;

namespace SysaVan.Booth.ViewModels.Capture;

/// <summary>
/// The guest screen's status line: the state it resolves from the screen's choice, the flow, the
/// session engine and the camera, refreshed whenever one of those changes. The changes arrive on
/// whatever thread raised them, so the line is only ever applied through the UI invoker
/// (<see cref="BuildDispatcherInvoker"/>). The count of today's sessions is read again after every
/// recorded session and once just past local midnight.
/// </summary>
public sealed partial class CaptureCardViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// A moment past midnight, so the day has surely turned when the count is read again.
    /// </summary>
    private static readonly TimeSpan _pastMidnight = TimeSpan.FromSeconds(1);

    private readonly GuestScreen _guestScreen;
    private readonly FlowRunner _runner;
    private readonly CaptureSessionEngine _engine;
    private readonly ICameraControl _camera;
    private readonly TimeProvider _time;
    private readonly Func<Action, Task> _uiInvoke;
    private readonly EventHandler _recount;
    private readonly EventHandler _refresh;
    private readonly EventHandler<FlowChangedEventArgs> _flowRefresh;
    private readonly object _midnightGate = new();
    private ITimer? _midnight;
    private int _sessionsToday;

    public CaptureCardViewModel(
        GuestScreen guestScreen,
        FlowRunner runner,
        CaptureSessionEngine engine,
        ICameraControl camera,
        TimeProvider time)
        : this(guestScreen, runner, engine, camera, time, BuildDispatcherInvoker(Dispatcher.CurrentDispatcher))
    {
    }

    /// <summary>
    /// The screen's line: its state sentence — and nothing at all while the screen can't be opened.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(Shows))]
    [ObservableProperty]
    public partial string? Line { get; set; }

    /// <summary>
    /// Where the sentence starts — the line's word, such as <c>Capturing</c> or <c>Closed</c>.
    /// </summary>
    [ObservableProperty]
    public partial string? Word { get; set; }

    /// <summary>
    /// What follows the word.
    /// </summary>
    [ObservableProperty]
    public partial string? Detail { get; set; }

    public bool Shows => Line is not null;

    public void Dispose()
    {
        // Each handler here mirrors one subscription in the constructor; a new subscription needs
        // its removal here too.
        _guestScreen.Changed -= _recount;
        _engine.SessionEnded -= _recount;
        _runner.Changed -= _flowRefresh;
        _camera.StatusChanged -= _refresh;
        lock (_midnightGate)
        {
            _midnight?.Dispose();
            _midnight = null;
        }
    }

    /// <summary>
    /// Today's count on the screen — zero while its choice has no event to count for.
    /// </summary>
    private int Count()
    {
        var id = _guestScreen.CaptureEventId;
        return id is null ? 0 : _engine.SessionsToday(id);
    }

    /// <summary>
    /// Reads the count where the change was raised, then applies it and refreshes the line through
    /// the UI invoker.
    /// </summary>
    private void Recount()
    {
        // Read on the raising thread and only the result crosses to the UI, so _sessionsToday is
        // only ever written on the UI thread after construction.
        var today = Count();
        _uiInvoke(() =>
        {
            _sessionsToday = today;
            Refresh();
        });
    }

    /// <summary>
    /// The day has turned: the count is read again and the timer is re-armed for the next midnight.
    /// A firing that lost the race against <see cref="Dispose"/> does nothing.
    /// </summary>
    private void OnMidnight()
    {
        lock (_midnightGate)
        {
            if (_midnight is null)
            {
                return;
            }
        }

        // The gate is released before recounting, so Dispose can still slip in; a late Recount
        // then only posts one more refresh and ArmMidnight finds the timer gone.
        Recount();
        ArmMidnight();
    }

    /// <summary>
    /// Arms the timer for just past the next midnight in the <see cref="TimeProvider"/>'s local time zone.
    /// </summary>
    private void ArmMidnight()
    {
        var zone = _time.LocalTimeZone;
        var now = _time.GetUtcNow();
        var date = TimeZoneInfo.ConvertTime(now, zone).Date;
        var tomorrow = date.AddDays(1);
        // The offset is taken at tomorrow's midnight, not now, so a clock change during the night
        // still lands the wait on local midnight; with now at 23:00 local the wait is one hour and
        // one second.
        var wait = new DateTimeOffset(tomorrow, zone.GetUtcOffset(tomorrow)) - now + _pastMidnight;
        // Held against Dispose so a timer already disposed and nulled is never changed.
        lock (_midnightGate)
        {
            // A wait that came out negative is clamped to fire at once; the timer is one-shot and
            // re-armed after each firing by OnMidnight.
            _midnight?.Change(wait < TimeSpan.Zero ? TimeSpan.Zero : wait, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// The seam for the UI invoker: the dispatcher's normally, the tests' own otherwise.
    /// </summary>
    internal CaptureCardViewModel(GuestScreen guestScreen, FlowRunner runner, CaptureSessionEngine engine, ICameraControl camera, TimeProvider time, Func<Action, Task> uiInvoke)
    {
        _guestScreen = guestScreen;
        _runner = runner;
        _engine = engine;
        _camera = camera;
        _time = time;
        _uiInvoke = uiInvoke;

        // Each refresh lands on the UI through the invoker; a recount reads the count first, on the
        // thread that raised the change, and hands it over with the refresh.
        _recount = (_, _) => Recount();
        // Kept in fields so Dispose can unsubscribe the very same delegates; a fresh lambda there
        // would remove nothing.
        _refresh = (_, _) => _uiInvoke(Refresh);
        _flowRefresh = (_, _) => _uiInvoke(Refresh);
        _guestScreen.Changed += _recount;
        _engine.SessionEnded += _recount;
        _runner.Changed += _flowRefresh;
        _camera.StatusChanged += _refresh;

        // Created disarmed and assigned before ArmMidnight runs, since ArmMidnight does nothing
        // while _midnight is null.
        _midnight = _time.CreateTimer(_ => OnMidnight(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        ArmMidnight();

        // Read before the first line.
        _sessionsToday = Count();
        Refresh();
    }

    /// <summary>
    /// Builds the screen's state as it stands now and sets the line's parts from it.
    /// </summary>
    private void Refresh()
    {
        // Clearing all three keeps Shows false and leaves no stale word or detail behind when the
        // screen can be opened again.
        if (!_guestScreen.CanOpen)
        {
            Line = null;
            Word = null;
            Detail = null;
            return;
        }

        // The closing time is shown in the booth's local time zone.
        var until = _guestScreen.ClosedUntil is { } closesUntil
            ? TimeZoneInfo.ConvertTime(closesUntil, _time.LocalTimeZone)
            : (DateTimeOffset?)null;

        // A start is offered only when the choice, the start check and the booth's health all allow it
        var open = _guestScreen.Choice is { CanStart: true } && _guestScreen.StartCheck.CanStart && _guestScreen.Health?.BlocksStart != true;
        // The count used is the one last applied on the UI thread, not a fresh read, so it may
        // trail a session still being recorded.
        var state = new CaptureCardState(_guestScreen.IsOpen, _runner.Session is not null, until, open, _sessionsToday, _camera.Status, _guestScreen.Preview is not null, _guestScreen.Modes);

        Line = CaptureCardLines.For(state);
        Word = CaptureCardLines.Word(state);
        Detail = CaptureCardLines.Detail(state);
    }

    /// <summary>
    /// Runs an action on the dispatcher's thread: in place when already there, queued otherwise, with
    /// the returned task completing as the work does.
    /// </summary>
    private static Func<Action, Task> BuildDispatcherInvoker(Dispatcher dispatcher) => action =>
    {
        // Running in place keeps the constructor's first Refresh, on the UI thread, synchronous.
        if (dispatcher.CheckAccess())
        {
            action();
            return Task.CompletedTask;
        }

        // Queued work runs later; callers here ignore the task, so a thrown exception surfaces on
        // the dispatcher rather than at the caller.
        return dispatcher.InvokeAsync(action).Task;
    };
}
