using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Services;
using SysaVan.Booth.Services.Carryover;
using SysaVan.Booth.Services.Sync;

namespace SysaVan.Booth.ViewModels;

/// <summary>
/// Booth-wide pending-work queue. Polls
/// <see cref="ICarryoverCoordinator.GetCarryoverBoard"/> on a 2 s
/// dispatcher timer, projects the carryover snapshot into per-event
/// <see cref="PendingEventViewModel"/> instances, and binds the active
/// event's Media / Prints groups through
/// <see cref="PendingGroupViewModel"/> so retry / cancel dispatches to
/// the right coordinator method.
/// </summary>
public sealed partial class PendingQueueViewModel : ObservableObject
{
    private static readonly TimeSpan _pollInterval = TimeSpan.FromSeconds(2);

    private readonly ICarryoverCoordinator _carryover;
    private readonly ISyncManifestStore _manifestStore;
    private readonly IConfirmationDialogService _confirm;
    private readonly ILogger<PendingQueueViewModel> _log;
    private readonly TimeProvider _time;
    private readonly Func<Action, Task> _uiInvoke;
    private DispatcherTimer? _timer;

    [ObservableProperty] private PendingEventViewModel? _selectedEvent;
    [ObservableProperty] private PendingGroupViewModel? _mediaGroup;
    [ObservableProperty] private PendingGroupViewModel? _printGroup;
    [ObservableProperty] private bool _isOpen;
    [ObservableProperty] private bool _hasWork;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FailedSummary))]
    [NotifyPropertyChangedFor(nameof(HasFailed))]
    private int _totalFailed;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EventsSummary))]
    private int _eventCount;

    /// <summary>
    /// Event name / date projections already resolved from the
    /// manifest store, keyed by event id.
    /// </summary>
    private readonly Dictionary<string, (string Name, string DateText)> _nameCache = new(StringComparer.Ordinal);

    /// <summary>
    /// Per-event projections bound by the left column of the modal's
    /// event split. Each is a long-lived VM instance owned here;
    /// <see cref="SelectedEvent"/> points at one of them and the right
    /// column's <see cref="MediaGroup"/> / <see cref="PrintGroup"/>
    /// wrap that event's groups.
    /// </summary>
    public ObservableCollection<PendingEventViewModel> Events { get; } = new();

    [ObservableProperty] private string _summary = string.Empty;

    /// <summary>
    /// Footer micro-copy below the headline — surfaces the queue's
    /// breadth (event count + total failure count). Phrased as
    /// "Across 1 event" / "Across N events", followed by the failed
    /// fragment when any row failed.
    /// </summary>
    [ObservableProperty] private string _subSummary = string.Empty;

    public PendingQueueViewModel(
        ICarryoverCoordinator carryover,
        ISyncManifestStore manifestStore,
        IConfirmationDialogService confirm,
        ILogger<PendingQueueViewModel> log,
        TimeProvider time)
        : this(carryover, manifestStore, confirm, log, time, BuildDispatcherInvoker())
    {
    }

    internal PendingQueueViewModel(
        ICarryoverCoordinator carryover,
        ISyncManifestStore manifestStore,
        IConfirmationDialogService confirm,
        ILogger<PendingQueueViewModel> log,
        TimeProvider time,
        Func<Action, Task> uiInvoke)
    {
        _carryover = carryover;
        _manifestStore = manifestStore;
        _confirm = confirm;
        _log = log;
        _time = time;
        _uiInvoke = uiInvoke;
    }

    /// <summary>
    /// Footer suffix — "Across N events".
    /// </summary>
    public string EventsSummary => $"Across {EventCount} event{(EventCount == 1 ? string.Empty : "s")}";

    /// <summary>
    /// Failure suffix for use when <see cref="TotalFailed"/> &gt; 0 so
    /// the operator sees the "needs attention" signal at a glance.
    /// </summary>
    public string FailedSummary => $" · {TotalFailed} failed";

    /// <summary>True when at least one row has <c>Failed &gt; 0</c>.</summary>
    public bool HasFailed => TotalFailed > 0;

    [RelayCommand]
    private void Open()
    {
        IsOpen = true;
        // Open refreshes right away so the modal does not show data up to one poll interval old.
        Refresh();
    }

    [RelayCommand]
    private void Close() => IsOpen = false;

    /// <summary>
    /// Refreshes once and starts the 2 s polling timer when there is
    /// work. Re-calling refreshes again; the timer is only created
    /// once.
    /// </summary>
    public void StartPolling()
    {
        Refresh();
        EnsureTimerRunning();
    }

    /// <summary>
    /// Stops the polling timer.
    /// </summary>
    public void StopPolling() => _timer?.Stop();

    /// <summary>
    /// Re-projects the carryover board into the per-event collection.
    /// Existing <see cref="PendingEventViewModel"/> instances get
    /// in-place updates of <see cref="PendingEventViewModel.Pending"/>
    /// / <see cref="PendingEventViewModel.Failed"/> so the left list
    /// doesn't flicker when the board ticks. Drained events drop from
    /// the collection; a newly-arrived event is appended.
    /// </summary>
    public void Refresh()
    {
        IReadOnlyList<CarryoverEventStatus> board;
        try
        {
            board = _carryover.GetCarryoverBoard();
        }
        catch (Exception ex)
        {
            // A board failure keeps the previous projection intact; the next tick retries.
            _log.LogWarning(ex, "Pending-queue board refresh threw");
            return;
        }

        // Cached before the projection below so RebuildSelectedDetail, including the one triggered
        // by a SelectedEvent change later in this method, reads this tick's board rather than the
        // previous one.
        _lastBoard = board;

        var mediaPending = 0;
        var printPending = 0;
        var failedTotal = 0;
        var seenEventIds = new HashSet<string>(StringComparer.Ordinal);

        foreach (var ev in board)
        {
            var pending = 0;
            var failed = 0;
            foreach (var g in ev.Groups)
            {
                pending += g.Pending;
                failed += g.Failed;
                if (g.Group == CarryoverGroup.Prints) printPending += g.Pending;
                else mediaPending += g.Pending;
            }
            failedTotal += failed;
            seenEventIds.Add(ev.EventId);

            // Linear lookup per board event, so a refresh costs events × rows; fine while the
            // board holds a handful of events.
            var existing = Events.FirstOrDefault(e => e.EventId == ev.EventId);
            if (existing is null)
            {
                // Name not cached yet — show a placeholder and resolve
                // it from the manifest store asynchronously below.
                string name, dateText;
                if (!_nameCache.TryGetValue(ev.EventId, out var cached))
                {
                    name = "Previous event";
                    dateText = string.Empty;
                }
                else
                {
                    (name, dateText) = cached;
                }

                Events.Add(new PendingEventViewModel(ev.EventId, name, dateText, pending, failed));

                if (!_nameCache.ContainsKey(ev.EventId))
                {
                    // Fire-and-forget: LoadNameAsync catches its own exceptions, so the discarded
                    // task never surfaces an unobserved fault. Until it completes, each tick that
                    // re-adds this id finds no cache entry and starts another load.
                    _ = LoadNameAsync(ev.EventId);
                }
            }
            else
            {
                existing.Pending = pending;
                existing.Failed = failed;
            }
        }

        // Drain finished events — bottom-up to keep indices stable
        // while removing.
        for (var i = Events.Count - 1; i >= 0; i--)
        {
            if (!seenEventIds.Contains(Events[i].EventId)) Events.RemoveAt(i);
        }

        EventCount = Events.Count;
        TotalFailed = failedTotal;
        HasWork = Events.Count > 0;
        Summary = BuildSummary(mediaPending, printPending);
        SubSummary = BuildSubSummary(Events.Count, failedTotal);

        // Keeps the selection only while the same VM instance is still in Events; once its event
        // drains, selection moves to the first remaining event, or to null when none remain.
        if (SelectedEvent is null || !Events.Contains(SelectedEvent))
        {
            // Setting SelectedEvent fires OnSelectedEventChanged, which rebuilds the detail when
            // the modal is open, so this branch needs no explicit rebuild.
            SelectedEvent = Events.FirstOrDefault();
        }
        else if (IsOpen)
        {
            // Same selection but counts may have moved, so the groups are rebuilt from the fresh
            // board; skipped while closed to avoid GetItems calls nobody sees.
            RebuildSelectedDetail();
        }

        // Window fully drained while the modal was up — auto-close so
        // the operator's attention returns to the floor instead of a
        // permanently-empty overlay.
        if (!HasWork && IsOpen)
        {
            IsOpen = false;
        }
    }

    /// <summary>
    /// <see cref="SelectedEvent"/> changed — rebuild the right-column
    /// detail from the last board snapshot. Cheaper than a full timer-
    /// driven Refresh since the board is already in memory.
    /// </summary>
    partial void OnSelectedEventChanged(PendingEventViewModel? value)
    {
        if (IsOpen) RebuildSelectedDetail();
    }

    /// <summary>
    /// Last board projection cached so <see cref="OnSelectedEventChanged"/>
    /// can rebuild the right column without asking the coordinator again.
    /// </summary>
    private IReadOnlyList<CarryoverEventStatus> _lastBoard = Array.Empty<CarryoverEventStatus>();

    private void RebuildSelectedDetail()
    {
        var sel = SelectedEvent;
        if (sel is null)
        {
            MediaGroup = null;
            PrintGroup = null;
            return;
        }

        var status = _lastBoard.FirstOrDefault(e => e.EventId == sel.EventId);
        if (status is null)
        {
            MediaGroup = null;
            PrintGroup = null;
            return;
        }

        MediaGroup = BuildGroup(sel.EventId, status, CarryoverGroup.Media);
        PrintGroup = BuildGroup(sel.EventId, status, CarryoverGroup.Prints);
    }

    private PendingGroupViewModel? BuildGroup(string eventId, CarryoverEventStatus status, CarryoverGroup group)
    {
        // A group missing from the status yields null, which lets the view hide that column rather
        // than show an empty list.
        var statusGroup = status.Groups.FirstOrDefault(x => x.Group == group);
        if (statusGroup is null) return null;

        IReadOnlyList<PendingItem> items;
        try
        {
            items = _carryover.GetItems(eventId, group);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Pending-queue items threw for {EventId}/{Group}", eventId, group);
            // An items failure still yields a group built from its counts, so the column stays
            // visible with an empty list.
            items = Array.Empty<PendingItem>();
        }

        // Refresh is handed down so a retry or cancel in the group can re-poll the board straight
        // away instead of waiting for the next tick.
        return new PendingGroupViewModel(_carryover, _confirm, Refresh, eventId, statusGroup, items);
    }

    /// <summary>
    /// Resolves event name + date from the manifest store. Called once
    /// per distinct event id — <see cref="_nameCache"/> stops re-reads
    /// on the 2 s poll tick.
    /// </summary>
    private async Task LoadNameAsync(string eventId)
    {
        try
        {
            // Runs off the UI thread after ConfigureAwait(false); nothing below may touch Events
            // or the cache until the marshalled block.
            var manifest = await _manifestStore.ReadAsync(eventId, CancellationToken.None).ConfigureAwait(false);
            // A missing manifest leaves no cache entry, so the next time this id is added it tries
            // again.
            if (manifest is null) return;

            var name = string.IsNullOrWhiteSpace(manifest.Name) ? "Previous event" : manifest.Name;
            // A default StartDate means no date; otherwise it is shown in the TimeProvider's local
            // zone with invariant month names, e.g. "Mar 4, 2025".
            var dateText = manifest.StartDate == default
                ? string.Empty
                : TimeZoneInfo.ConvertTime(manifest.StartDate, _time.LocalTimeZone).ToString(
                    "MMM d, yyyy",
                    System.Globalization.CultureInfo.InvariantCulture);

            // Marshal the cache and property writes back to the
            // dispatcher so bindings and the poll tick see them on the
            // UI thread.
            await _uiInvoke(() =>
            {
                _nameCache[eventId] = (name, dateText);

                // The event may have drained while the read was in flight; the cache entry is
                // still written so a later reappearance shows the name at once.
                var match = Events.FirstOrDefault(e => e.EventId == eventId);
                if (match is not null)
                {
                    match.Name = name;
                    match.DateText = dateText;
                }
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Debug level only: the row keeps its "Previous event" placeholder, which is an
            // acceptable fallback.
            _log.LogDebug(ex, "Pending-queue manifest name load failed for {EventId}", eventId);
        }
    }

    private static string BuildSummary(int mediaPending, int printPending)
    {
        var parts = new List<string>(2);
        // Media is never pluralised; prints are, e.g. 3 media and 1 print give "3 media · 1 print
        // pending".
        if (mediaPending > 0) parts.Add($"{mediaPending} media");
        if (printPending > 0) parts.Add($"{printPending} print{(printPending == 1 ? string.Empty : "s")}");
        // Both counts zero, even when only failed rows remain, falls back to the generic label.
        return parts.Count == 0
            ? "Pending items"
            : string.Join(" · ", parts) + " pending";
    }

    private static string BuildSubSummary(int eventCount, int totalFailed)
    {
        // Repeats EventsSummary and FailedSummary as one string; with 2 events and 1 failure it
        // gives "Across 2 events · 1 failed".
        var baseLine = $"Across {eventCount} event{(eventCount == 1 ? string.Empty : "s")}";
        return totalFailed <= 0 ? baseLine : $"{baseLine} · {totalFailed} failed";
    }

    private void EnsureTimerRunning()
    {
        // With no work at the first call, no timer is created, and a later StartPolling is needed
        // to begin polling.
        if (!HasWork) return;
        if (_timer is null)
        {
            // DispatcherTimer is bound to the creating Dispatcher
            // (always the WPF UI thread here) so Tick handlers run
            // marshalled — no explicit Invoke needed for Refresh.
            if (Application.Current?.Dispatcher is null) return;
            _timer = new DispatcherTimer { Interval = _pollInterval };
            _timer.Tick += (_, _) => Refresh();
        }
        // Guards a second StartPolling, or one after StopPolling, from double-starting; the timer
        // keeps ticking even after work drains.
        if (!_timer.IsEnabled)
        {
            _timer.Start();
        }
    }

    private static Func<Action, Task> BuildDispatcherInvoker() => action =>
    {
        var app = Application.Current;
        // With no Application the action runs synchronously on the calling thread, which may be a
        // thread-pool thread after ConfigureAwait(false).
        return app is null
            ? RunInline(action)
            : app.Dispatcher.InvokeAsync(action).Task;
    };

    private static Task RunInline(Action action)
    {
        action();
        return Task.CompletedTask;
    }
}
