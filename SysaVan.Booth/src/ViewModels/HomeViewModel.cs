/*
 * Fills the home screen from two sources: today's cloud events and this account's locally stored
 * past events, which are read first and separately so the past list still loads when the cloud
 * fails. LoadEventsAsync runs on InitializeAsync, on each timer tick between StartListRefresh and
 * StopListRefresh, and after returning from an event. The commands do no navigation themselves;
 * they raise ContinueRequested or SettingsRequested for the host, or hand a past event to
 * PastPhotos.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services;
using SysaVan.Booth.Services.Storage;
using SysaVan.Booth.Services.Sync;

namespace SysaVan.Booth.ViewModels;

/// <summary>
/// Home: today's events to start online, the offline start, the past photos and the pending queue.
/// The list refreshes while the page is shown.
/// </summary>
public sealed partial class HomeViewModel : ObservableObject
{
    /// <summary>
    /// The timer uses this as both the first delay and the period, so the first automatic reload
    /// comes 30 seconds after StartListRefresh, and InitializeAsync has to do the first load.
    /// </summary>
    private static readonly TimeSpan _listRefresh = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Passed as the row limit to ListPastEvents, so at most this many past events are requested.
    /// </summary>
    private const int PastEventsShown = 20;

    private readonly IDeviceEventsApiClient _events;
    private readonly IEventSessionRepository _sessions;
    private readonly ISyncManifestStore _manifests;
    private readonly ITokenStore _tokens;
    private readonly ILogger<HomeViewModel> _log;
    private readonly TimeProvider _time;
    private ITimer? _refreshTimer;

    public HomeViewModel(IDeviceEventsApiClient events, PendingQueueViewModel pendingQueue, PrintPhotosViewModel pastPhotos,
        IEventSessionRepository sessions, ISyncManifestStore manifests, ITokenStore tokens,
        ILogger<HomeViewModel> log, TimeProvider time)
    {
        _events = events;
        _sessions = sessions;
        _manifests = manifests;
        _tokens = tokens;
        PendingQueue = pendingQueue;
        PastPhotos = pastPhotos;
        _log = log;
        _time = time;
    }

    public event EventHandler<ContinueContext>? ContinueRequested;

    public event EventHandler? SettingsRequested;

    public PendingQueueViewModel PendingQueue { get; }

    public PrintPhotosViewModel PastPhotos { get; }

    public ObservableCollection<EventSummary> Events { get; } = new();

    /// <summary>This account's stopped events, the last ended first; picking one opens its photos.</summary>
    public ObservableCollection<PastEventRowViewModel> PastEvents { get; } = new();

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ContinueOnlineCommand))]
    public partial EventSummary? SelectedEvent { get; set; }

    /// <summary>Why the list is empty or stale (offline, signed out, lapsed); null when it loaded.</summary>
    [ObservableProperty]
    public partial string? ListProblem { get; private set; }

    public Task InitializeAsync(CancellationToken cancellationToken = default) => LoadEventsAsync(cancellationToken);

    public void StartListRefresh()
    {
        // Disposing any earlier timer first keeps a second StartListRefresh from leaving two
        // timers reloading the list.
        _refreshTimer?.Dispose();
        // The returned task is discarded; LoadEventsAsync catches its own failures, so a failed
        // tick only sets ListProblem or logs.
        _refreshTimer = _time.CreateTimer(_ => _ = LoadEventsAsync(CancellationToken.None), null, _listRefresh, _listRefresh);
    }

    public void StopListRefresh()
    {
        _refreshTimer?.Dispose();
        _refreshTimer = null;
    }

    /// <summary>Back from a stopped event: nothing stays picked, and the list is read again.</summary>
    public void ResetForReturnFromEvent()
    {
        SelectedEvent = null;
        // A fire-and-forget reload, as with the timer; errors are handled inside LoadEventsAsync.
        _ = LoadEventsAsync(CancellationToken.None);
    }

    internal async Task LoadEventsAsync(CancellationToken ct)
    {
        // LoadPastEventsAsync swallows its own exceptions, so the cloud list is still requested
        // after a local read fails.
        await LoadPastEventsAsync(ct).ConfigureAwait(true);
        try
        {
            var result = await _events.ListEventsAsync(ct).ConfigureAwait(true);
            if (result is DeviceEventsResult.Ok ok)
            {
                // The pick is kept by id, not by object. If the event with id "A" is still in the
                // new list, its new instance becomes selected; if it is gone, SelectedEvent
                // becomes null and ContinueOnline is disabled.
                var picked = SelectedEvent?.Id;
                Events.Clear();
                foreach (var e in ok.Events) Events.Add(e);
                SelectedEvent = Events.FirstOrDefault(e => e.Id == picked);
                ListProblem = null;
            }
            else
            {
                // The list on screen stays; the line says why it isn't fresh.
                ListProblem = result switch
                {
                    DeviceEventsResult.Unauthorized => "This booth is signed out. Sign in again to see your events.",
                    DeviceEventsResult.SubscriptionRequired => "The subscription has lapsed. Today's events show again once billing is restored.",
                    _ => "Couldn't get today's events. Check the internet connection.",
                };
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Home: loading today's events failed");
            // A thrown call gets the same message as an unrecognised failed result.
            ListProblem = "Couldn't get today's events. Check the internet connection.";
        }
    }

    // The local list is read apart from the cloud's, so it shows even when the cloud can't answer.
    private async Task LoadPastEventsAsync(CancellationToken ct)
    {
        try
        {
            var rows = new List<PastEventRowViewModel>();
            // The company id is null when there is no current token.
            foreach (var row in _sessions.ListPastEvents(PastEventsShown, _tokens.Current?.CompanyId))
            {
                // The name is the synced one; an event never synced (offline) has none.
                var name = (await _manifests.ReadAsync(row.EventId, ct).ConfigureAwait(true))?.Name;
                // An event whose manifest has no name shows "Previous event", and missing print
                // config ids become an empty string.
                rows.Add(new PastEventRowViewModel(row.EventId, string.IsNullOrWhiteSpace(name) ? "Previous event" : name,
                    row.WatchFolder, row.PrintConfigIds ?? string.Empty,
                    row.StoppedAt is { } ended ? TimeZoneInfo.ConvertTime(ended, _time.LocalTimeZone) : null, _time.GetLocalNow()));
            }
            // The rows are all built before the visible list is cleared, so a failure partway
            // through the read leaves the previous rows on screen.
            PastEvents.Clear();
            foreach (var row in rows) PastEvents.Add(row);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Home: reading the past events failed");
        }
    }

    [RelayCommand]
    private void OpenPast(PastEventRowViewModel row) =>
        PastPhotos.OpenPast(new PastEventPhotos(row.EventId, row.Name, row.WatchFolder, row.PrintConfigIds));

    private bool CanContinueOnline() => SelectedEvent is not null;

    [RelayCommand(CanExecute = nameof(CanContinueOnline))]
    private void ContinueOnline() => ContinueRequested?.Invoke(this, new ContinueContext(HomeMode.Online, SelectedEvent));

    [RelayCommand]
    private void ContinueOffline() => ContinueRequested?.Invoke(this, new ContinueContext(HomeMode.Offline, null));

    [RelayCommand]
    private void OpenSettings() => SettingsRequested?.Invoke(this, EventArgs.Empty);
}
