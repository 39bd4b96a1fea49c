/*
 * Runs one booth event session at a time. It starts a watch folder for an online or offline event,
 * or resumes one from a stored row. It holds the live event id, run id, folder and pause flag, and
 * decides which events the upload drainer may work on. Every lifecycle method (start, offline
 * start, stop, resume of a stored row, pause, resume draining, ending a leftover row) first takes
 * _lifecycleLock, so they run one after another; the current-state fields sit behind _stateGate
 * for quick reads. A start writes the active row through the repository before starting the
 * watcher, and marks it stopped again if the watcher throws or reports a bad folder. Stop ends the
 * row and hands leftover media to carry-over, while disposal winds down the same way but leaves
 * the row active for the next launch.
 */
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Services.Capture;
using SysaVan.Booth.Services.Carryover;
using SysaVan.Booth.Services.Connectivity;
using SysaVan.Booth.Services.FileWatcher;
using SysaVan.Booth.Services.Media;
using SysaVan.Booth.Services.Network;
using SysaVan.Booth.Services.Network.Models;
using SysaVan.Booth.Services.OfflineStation;
using SysaVan.Booth.Services.Storage;
using SysaVan.Booth.Services.Upload;

namespace SysaVan.Booth.Services.EventSession;

/// <summary>
/// As the upload engine gate, IsDrainingAllowed, GetDrainTargets and OnCarryoverDrained answer
/// without waiting on _lifecycleLock; they only take _stateGate.
/// </summary>
public sealed class EventSessionService : IEventSessionService, IUploadEngineGate, IAsyncDisposable
{
    private readonly IEventSessionRepository _sessionRepo;
    private readonly IWatchFolderService _watcher;
    private readonly UploadQueuePublisher _publisher;
    private readonly ITokenStore _tokenStore;
    private readonly SubscriptionStatusService _subscriptionStatus;
    /// <summary>
    /// Optional; when null the sign-in check in IsCloudDrainPermitted is skipped.
    /// </summary>
    private readonly SignInStatusService? _signInStatus;
    private readonly IConnectivityProvider _connectivity;
    /// <summary>
    /// Called on every gate check rather than resolved once, so a change of booth mode takes effect
    /// on the next drain decision.
    /// </summary>
    private readonly Func<IBoothModeStore> _modeStoreAccessor;
    private readonly IMediaFeedSignal _mediaFeedSignal;
    private readonly ILogger<EventSessionService> _log;
    private readonly TimeProvider _time;
    private readonly ICaptureEventPrinting? _capturePrinting;
    private readonly ICarryoverCoordinator? _carryover;

    /// <summary>
    /// Async mutex with one slot, held across the awaits of each start, stop, resume, pause or
    /// leftover-end so two lifecycle steps never interleave. DisposeAsync disposes it last.
    /// </summary>
    private readonly SemaphoreSlim _lifecycleLock = new(1, 1);
    /// <summary>
    /// Guards the fields below; held only for short synchronous reads and writes, and every event
    /// in this class is raised outside it.
    /// </summary>
    private readonly object _stateGate = new();
    /// <summary>
    /// 0 or 1, swapped with Interlocked.Exchange so the body of DisposeAsync runs once.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// Live-session snapshot: all null and _isPaused false while no event runs; set together on a
    /// successful start or resume and cleared together on stop.
    /// </summary>
    private string? _currentEventId;
    private string? _currentRunSessionId;
    private string? _currentWatchFolder;
    private string? _currentPrintConfigIds;
    private bool _isPaused;

    /// <summary>
    /// Non-null only for a session begun by StartOfflineAsync; StopCoreAsync uses the credentials'
    /// presence to tell an offline session apart.
    /// </summary>
    private WifiCredentials? _currentOfflineWifiCredentials;
    private string? _currentOfflineEventName;

    /// <summary>
    /// Grace used by StopCoreAsync when the caller passes no budget.
    /// </summary>
    public static readonly TimeSpan DefaultDrainBudget = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Only stores dependencies; the three trailing optional ones switch features off when null:
    /// the sign-in gate, applying auto print choices at start, and handing leftover media to
    /// carry-over.
    /// </summary>
    public EventSessionService(
        IEventSessionRepository sessionRepo,
        IWatchFolderService watcher,
        UploadQueuePublisher publisher,
        ITokenStore tokenStore,
        SubscriptionStatusService subscriptionStatus,
        IConnectivityProvider connectivity,
        Func<IBoothModeStore> modeStoreAccessor,
        IMediaFeedSignal mediaFeedSignal,
        ILogger<EventSessionService> log,
        TimeProvider time,
        SignInStatusService? signInStatus = null,
        ICaptureEventPrinting? capturePrinting = null,
        ICarryoverCoordinator? carryover = null)
    {
        _sessionRepo = sessionRepo;
        _watcher = watcher;
        _publisher = publisher;
        _tokenStore = tokenStore;
        _subscriptionStatus = subscriptionStatus;
        _signInStatus = signInStatus;
        _connectivity = connectivity;
        _modeStoreAccessor = modeStoreAccessor;
        _mediaFeedSignal = mediaFeedSignal;
        _log = log;
        _time = time;
        _capturePrinting = capturePrinting;
        _carryover = carryover;
    }

    public string? CurrentEventId { get { lock (_stateGate) return _currentEventId; } }

    public string? CurrentRunSessionId { get { lock (_stateGate) return _currentRunSessionId; } }

    public string? CurrentWatchFolder { get { lock (_stateGate) return _currentWatchFolder; } }

    /// <summary>
    /// Pass-throughs to the watcher, read without _stateGate.
    /// </summary>
    public bool IsWatchFolderMissing => _watcher.IsFolderMissing;

    public IReadOnlyList<CantOpenFile> CantOpenFiles => _watcher.CantOpenFiles;

    public string? CurrentPrintConfigIds { get { lock (_stateGate) return _currentPrintConfigIds; } }

    public string? CurrentWatchFolderVersion
    {
        get
        {
            lock (_stateGate)
            {
                // Recomputed from the folder on each read rather than cached; null while no
                // session is live.
                return _currentWatchFolder is null ? null : ComputeWatchFolderVersion(_currentWatchFolder);
            }
        }
    }

    /// <summary>
    /// Derives a short tag for a folder path: the trailing separator is trimmed and the path
    /// lowercased, then the MD5 of its UTF-8 bytes is rendered as 32 uppercase hex digits, of which
    /// the first 12 are kept and lowercased. So "C:\Photos\" and "c:\photos" give the same
    /// 12-character tag.
    /// </summary>
    internal static string ComputeWatchFolderVersion(string watchFolder)
    {
        var normalized = Path.TrimEndingDirectorySeparator(watchFolder).ToLowerInvariant();
        var hash = System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(normalized));
        return Convert.ToHexString(hash)[..12].ToLowerInvariant();
    }

    public bool IsPaused { get { lock (_stateGate) return _isPaused; } }

    public WifiCredentials? CurrentOfflineWifiCredentials { get { lock (_stateGate) return _currentOfflineWifiCredentials; } }

    public string? CurrentOfflineEventName { get { lock (_stateGate) return _currentOfflineEventName; } }

    /// <summary>
    /// Raised through RaiseStateChanged after each state-changing step; a throwing handler is
    /// logged and the remaining handlers still run.
    /// </summary>
    public event EventHandler? StateChanged;

    public Task<EventSessionStartResult> StartAsync(string eventId, string watchFolder, CancellationToken cancellationToken)
        => StartAsync(eventId, watchFolder, printConfigIds: null, cancellationToken);

    public Task<EventSessionStartResult> StartAsync(
        string eventId, string watchFolder, string? printConfigIds, CancellationToken cancellationToken)
        => StartAsync(eventId, watchFolder, printConfigIds, printingChoices: null, cancellationToken);

    /// <summary>
    /// The AlreadyActive check, the clean-up of any leftover row and the new row write all happen
    /// under _lifecycleLock. The row is written before the watcher starts so each failure path
    /// below can mark it stopped. The state fields change only after the watcher reports Ok or
    /// AlreadyRunning, so readers never see an event whose folder failed.
    /// </summary>
    public async Task<EventSessionStartResult> StartAsync(
        string eventId, string watchFolder, string? printConfigIds,
        CaptureEventPrinting? printingChoices, CancellationToken cancellationToken)
    {
        await _lifecycleLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            string? active;
            lock (_stateGate) active = _currentEventId;
            if (active is not null)
            {
                _log.LogWarning(
                    "StartAsync called for {EventId} while {ActiveId} is active",
                    eventId, active);
                return new EventSessionStartResult.AlreadyActive(active);
            }

            // Any row still active from an earlier run, such as one left by disposal, is ended and
            // its media handed to carry-over before a new row replaces it.
            EndLeftRunningLocked();

            // 32 hex digits without hyphens; stored in the row and in _currentRunSessionId.
            var runSessionId = Guid.NewGuid().ToString("N");
            // CompanyId is null when no token is loaded.
            _sessionRepo.Start(eventId, watchFolder, runSessionId, _time.GetUtcNow(), printConfigIds, _tokenStore.Current?.CompanyId);
            // Null means "keep the event's own auto print" (e.g. a carry-
            // over resume) — never clobber stored choices with that.
            var effectivePrintConfigIds = printConfigIds ?? _sessionRepo.GetActive()?.PrintConfigIds;

            // Runs before the watcher starts; a failure here is only logged, so printing problems
            // never block the session.
            await ApplyCapturePrintingAsync(eventId, printingChoices, cancellationToken).ConfigureAwait(false);

            WatchFolderStartResult start;
            try
            {
                start = await _watcher.StartAsync(eventId, watchFolder, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The row written above is marked stopped before rethrowing, so nothing
                // half-started is left to resume; the caller still sees the exception.
                _log.LogError(ex, "WatchFolderService.StartAsync threw for event {EventId}", eventId);
                _sessionRepo.MarkStopped(_time.GetUtcNow());
                throw;
            }

            switch (start)
            {
                case WatchFolderStartResult.FolderMissing fm:
                    // Clear the just-written active row so the next launch's resume check doesn't
                    // chase a folder that was never productive.
                    _sessionRepo.MarkStopped(_time.GetUtcNow());
                    _log.LogError(
                        "StartAsync: folder missing for event {EventId}: {Folder}",
                        eventId, fm.Folder);
                    return new EventSessionStartResult.FolderMissing(fm.Folder);
                // Treated like a missing folder: the row is ended and the reason passed back to
                // the caller.
                case WatchFolderStartResult.FolderUnreadable fu:
                    _sessionRepo.MarkStopped(_time.GetUtcNow());
                    _log.LogError(
                        "StartAsync: folder unreadable for event {EventId}: {Folder} ({Reason})",
                        eventId, fu.Folder, fu.Reason);
                    return new EventSessionStartResult.FolderUnreadable(fu.Folder, fu.Reason);
                case WatchFolderStartResult.AlreadyRunning:
                case WatchFolderStartResult.Ok:
                    break;
            }

            // Committed in one lock so a reader never sees the new event id paired with the old
            // folder or run id.
            lock (_stateGate)
            {
                _currentEventId = eventId;
                _currentRunSessionId = runSessionId;
                _currentWatchFolder = watchFolder;
                _currentPrintConfigIds = effectivePrintConfigIds;
                _isPaused = false;
            }

            // Tells the upload queue which event is live; the offline start path never does this.
            _publisher.Publish(eventId);
            RaiseStateChanged();
            // Must follow the state update, because it reads the folder back from the fields to
            // compute the version.
            RaiseWatchFolderChangedSignal();
            _log.LogInformation(
                "Event session started: {EventId} on {Folder} (runSessionId={RunSessionId})",
                eventId, watchFolder, runSessionId);
            return new EventSessionStartResult.Ok(eventId, watchFolder);
        }
        finally
        {
            _lifecycleLock.Release();
        }
    }

    private async Task ApplyCapturePrintingAsync(
        string eventId, CaptureEventPrinting? printingChoices, CancellationToken cancellationToken)
    {
        // No-op when no printing service was supplied; any exception from ApplyAsync, cancellation
        // included, is logged as a warning and swallowed.
        if (_capturePrinting is null) return;
        try
        {
            await _capturePrinting.ApplyAsync(eventId, printingChoices, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "StartAsync: couldn't apply event {EventId}'s auto print choices", eventId);
        }
    }

    /// <summary>
    /// Mirrors StartAsync, but invents the event id, stores no print configs, applies no auto print
    /// choices and never publishes to the upload queue. The Wi-Fi credentials and display name are
    /// kept in state for the session's lifetime.
    /// </summary>
    public async Task<EventSessionStartResult> StartOfflineAsync(
        string eventName,
        string watchFolder,
        WifiCredentials wifiCredentials,
        CancellationToken cancellationToken)
    {
        await _lifecycleLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            string? active;
            lock (_stateGate) active = _currentEventId;
            if (active is not null)
            {
                _log.LogWarning(
                    "StartOfflineAsync called for '{Name}' while {ActiveId} is active",
                    eventName, active);
                return new EventSessionStartResult.AlreadyActive(active);
            }

            EndLeftRunningLocked();

            var runSessionId = Guid.NewGuid().ToString("N");
            // 46 characters: the 14-character prefix plus the run id's 32 hex digits, so each
            // offline run gets its own event id.
            var syntheticEventId = "offline-local-" + runSessionId;
            _sessionRepo.Start(
                syntheticEventId,
                watchFolder,
                runSessionId,
                _time.GetUtcNow(),
                printConfigIds: null,
                companyId: _tokenStore.Current?.CompanyId);

            WatchFolderStartResult start;
            try
            {
                start = await _watcher.StartAsync(syntheticEventId, watchFolder, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "WatchFolderService.StartAsync threw for offline event '{Name}'", eventName);
                _sessionRepo.MarkStopped(_time.GetUtcNow());
                throw;
            }

            // Only the two failure results are handled; any other result continues to the success
            // path.
            switch (start)
            {
                case WatchFolderStartResult.FolderMissing fm:
                    _sessionRepo.MarkStopped(_time.GetUtcNow());
                    _log.LogError(
                        "StartOfflineAsync: folder missing for event '{Name}': {Folder}",
                        eventName, fm.Folder);
                    return new EventSessionStartResult.FolderMissing(fm.Folder);
                case WatchFolderStartResult.FolderUnreadable fu:
                    _sessionRepo.MarkStopped(_time.GetUtcNow());
                    _log.LogError(
                        "StartOfflineAsync: folder unreadable for event '{Name}': {Folder} ({Reason})",
                        eventName, fu.Folder, fu.Reason);
                    return new EventSessionStartResult.FolderUnreadable(fu.Folder, fu.Reason);
            }

            lock (_stateGate)
            {
                _currentEventId = syntheticEventId;
                _currentRunSessionId = runSessionId;
                _currentWatchFolder = watchFolder;
                _currentPrintConfigIds = null;
                _isPaused = false;
                _currentOfflineWifiCredentials = wifiCredentials;
                _currentOfflineEventName = eventName;
            }

            RaiseStateChanged();
            RaiseWatchFolderChangedSignal();
            _log.LogInformation(
                "Offline event session started: '{Name}' on {Folder} (runSessionId={RunSessionId})",
                eventName, watchFolder, runSessionId);
            return new EventSessionStartResult.Ok(syntheticEventId, watchFolder);
        }
        finally
        {
            _lifecycleLock.Release();
        }
    }

    public Task StopAsync(TimeSpan? drainBudget, CancellationToken cancellationToken)
        => StopCoreAsync(drainBudget, endSession: true, cancellationToken);

    // endSession: Stop ends the event (written stopped, carry-over continues)
    // — Dispose only winds the live state down for shutdown, leaving the
    // active row for the next launch's resume instead of swallowing a
    // leftover event mid-flight.
    private async Task StopCoreAsync(TimeSpan? drainBudget, bool endSession, CancellationToken cancellationToken)
    {
        try
        {
            // WaitAsync on a disposed semaphore throws ObjectDisposedException, so a stop arriving
            // after DisposeAsync returns quietly.
            await _lifecycleLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (ObjectDisposedException)
        {
            return;
        }
        try
        {
            string? eventIdAtStop;
            bool wasOffline;
            lock (_stateGate)
            {
                eventIdAtStop = _currentEventId;
                // No live session: nothing to stop; the finally still releases the lock.
                if (eventIdAtStop is null) return;
                // Captured before the credentials are cleared below, since the branch after the
                // clear depends on it.
                wasOffline = _currentOfflineWifiCredentials is not null;
            }

            try
            {
                // Watcher stop failures are logged and ignored so the live state is cleared
                // regardless.
                await _watcher.StopAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Watcher.StopAsync threw for event {EventId}", eventIdAtStop);
            }

            lock (_stateGate)
            {
                _currentEventId = null;
                _currentRunSessionId = null;
                _currentWatchFolder = null;
                _currentPrintConfigIds = null;
                _currentOfflineEventName = null;
                _currentOfflineWifiCredentials = null;
                _isPaused = false;
            }

            // Unconditional "no active event" so the drain loop spins down even
            // when the watcher never wrote any pending rows for this event.
            _publisher.PublishEmpty();
            // Raised after the clear, so the media feed signal carries a null event id and a null
            // version.
            RaiseStateChanged();
            RaiseWatchFolderChangedSignal();
            // Offline sessions have no drain phase — the online station that owns
            // this watch folder handles all post-event mechanics.
            if (!wasOffline)
            {
                // Drain grace: keep the event row active for a beat so pending writes
                // can commit and the drainer can pick up the flushed rows.
                var grace = drainBudget ?? DefaultDrainBudget;
                // A zero or negative budget skips the wait; with no budget the default waits two
                // seconds.
                if (grace > TimeSpan.Zero)
                {
                    try
                    {
                        // Measured on the injected TimeProvider. Cancellation only ends the wait
                        // early, and the stop goes on to mark the row.
                        await Task.Delay(grace, _time, cancellationToken).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                    }
                }

                // DisposeAsync passes false, so on shutdown the grace still runs but the row stays
                // active and no carry-over starts; ResumeIfActiveAsync picks it up next launch.
                if (endSession)
                {
                    // Clear the event_session row — without this the row continues to describe
                    // the just-stopped event until the next StartAsync overwrites it.
                    _sessionRepo.MarkStopped(_time.GetUtcNow());

                    // Leftovers for this event continue through their chosen
                    // methods, and the event is remembered so opening it later
                    // picks the carry-going list again.
                    if (eventIdAtStop != null) ContinueMedia(eventIdAtStop, interrupted: false);
                }
            }
            else if (endSession)
            {
                // Offline: no grace wait and no carry-over hand-off; only the row is ended.
                _sessionRepo.MarkStopped(_time.GetUtcNow());
            }

            // The suspended message is used only for an online session being disposed.
            if (endSession || wasOffline)
                _log.LogInformation(
                    "Event session stopped: {EventId} (offline={Offline})",
                    eventIdAtStop, wasOffline);
            else
                _log.LogInformation(
                    "Event session suspended for app shutdown: {EventId} (resumes on next launch)",
                    eventIdAtStop);
        }
        finally
        {
            _lifecycleLock.Release();
        }
    }

    // No live session → if the previous run never got to "Stop", end the row
    // the same way.
    public async Task<string?> EndLeftRunningAsync(CancellationToken cancellationToken)
    {
        await _lifecycleLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            lock (_stateGate)
            {
                // With a live session there is no leftover to end and null comes back; null also
                // comes back when no active row exists.
                if (_currentEventId is not null) return null;
            }
            var ended = EndLeftRunningLocked();
            // StateChanged fires only when a row was actually ended.
            if (ended is not null) RaiseStateChanged();
            return ended;
        }
        finally
        {
            _lifecycleLock.Release();
        }
    }

    /// <summary>
    /// Caller must hold _lifecycleLock, as each caller here does. Hands the leftover event's media
    /// to carry-over as interrupted, then marks the row stopped, returning that event id, or null
    /// when no row is active.
    /// </summary>
    private string? EndLeftRunningLocked()
    {
        var active = _sessionRepo.GetActive();
        if (active is null) return null;

        // The leftover run's unsent media can't stay frozen behind a run that
        // never ends — it picks up its chosen method plus the standing later
        // rules.
        ContinueMedia(active.EventId, interrupted: true);
        _sessionRepo.MarkStopped(_time.GetUtcNow());
        _log.LogInformation("Event left running ended: {EventId}", active.EventId);
        return active.EventId;
    }

    private void ContinueMedia(string eventId, bool interrupted)
    {
        try
        {
            // No-op when no carry-over coordinator was supplied.
            _carryover?.ContinueMedia(eventId, interrupted);
        }
        catch (Exception ex)
        {
            // The session end already succeeded; media that couldn't be
            // continued waits on the pending card.
            _log.LogWarning(ex,
                "Event {EventId}'s photos and messages couldn't carry on by themselves; they wait on the pending card",
                eventId);
        }
    }

    /// <summary>
    /// Rebuilds the live session from the stored active row. Unlike StartAsync, a watcher exception
    /// is not rethrown but turned into FolderUnreadable with the exception message. Each failure
    /// marks the row stopped and raises StateChanged.
    /// </summary>
    public async Task<EventSessionResumeResult> ResumeIfActiveAsync(CancellationToken cancellationToken)
    {
        await _lifecycleLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var active = _sessionRepo.GetActive();
            if (active is null)
            {
                return new EventSessionResumeResult.NothingToResume();
            }

            // Legacy pre-V7 rows (NULL run_session_id) get a session ID
            // attached at resume time.
            string runSessionId;
            if (active.RunSessionId is null)
            {
                runSessionId = Guid.NewGuid().ToString("N");
                // Attached to the stored row, so the resumed run carries this id from here on.
                _sessionRepo.AttachRunSessionId(runSessionId);
                _log.LogInformation(
                    "Resume: backfilled pre-V7 run_session_id for event {EventId} (runSessionId={RunSessionId})",
                    active.EventId, runSessionId);
            }
            else
            {
                runSessionId = active.RunSessionId;
            }

            WatchFolderStartResult start;
            try
            {
                start = await _watcher.StartAsync(active.EventId, active.WatchFolder, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Resume: watcher.Start threw for event {EventId}", active.EventId);
                _sessionRepo.MarkStopped(_time.GetUtcNow());
                RaiseStateChanged();
                return new EventSessionResumeResult.FolderUnreadable(active.EventId, active.WatchFolder, ex.Message);
            }

            if (start is WatchFolderStartResult.FolderMissing)
            {
                _sessionRepo.MarkStopped(_time.GetUtcNow());
                _log.LogWarning(
                    "Resume: folder missing for event {EventId} ({Folder}); cleared session row",
                    active.EventId, active.WatchFolder);
                RaiseStateChanged();
                return new EventSessionResumeResult.FolderMissing(active.EventId, active.WatchFolder);
            }
            if (start is WatchFolderStartResult.FolderUnreadable fu)
            {
                _sessionRepo.MarkStopped(_time.GetUtcNow());
                _log.LogWarning(
                    "Resume: folder unreadable for event {EventId} ({Folder}: {Reason}); cleared session row",
                    active.EventId, active.WatchFolder, fu.Reason);
                RaiseStateChanged();
                return new EventSessionResumeResult.FolderUnreadable(active.EventId, active.WatchFolder, fu.Reason);
            }

            // Print configs come from the stored row, not from any caller.
            lock (_stateGate)
            {
                _currentEventId = active.EventId;
                _currentRunSessionId = runSessionId;
                _currentWatchFolder = active.WatchFolder;
                _currentPrintConfigIds = active.PrintConfigIds;
                _isPaused = false;
            }

            _publisher.Publish(active.EventId);
            RaiseStateChanged();
            RaiseWatchFolderChangedSignal();
            _log.LogInformation(
                "Event session resumed: {EventId} on {Folder} (runSessionId={RunSessionId})",
                active.EventId, active.WatchFolder, runSessionId);
            return new EventSessionResumeResult.Resumed(active.EventId, active.WatchFolder);
        }
        finally
        {
            _lifecycleLock.Release();
        }
    }

    /// <summary>
    /// Returns early with no live session or when already paused, so StateChanged fires only on a
    /// real change. The event id is published again unchanged; the pause itself reaches the drainer
    /// through _isPaused, which IsDrainingAllowed and GetDrainTargets read.
    /// </summary>
    public async Task PauseAsync(CancellationToken cancellationToken)
    {
        await _lifecycleLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            string? eventId;
            lock (_stateGate)
            {
                if (_currentEventId is null) return;
                if (_isPaused) return;
                _isPaused = true;
                eventId = _currentEventId;
            }

            _publisher.Publish(eventId);
            RaiseStateChanged();
            _log.LogInformation("Event session paused: {EventId}", eventId);
        }
        finally
        {
            _lifecycleLock.Release();
        }
    }

    /// <summary>
    /// Mirror of PauseAsync: acts only when a live session is paused.
    /// </summary>
    public async Task ResumeAsync(CancellationToken cancellationToken)
    {
        await _lifecycleLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            string? eventId;
            lock (_stateGate)
            {
                if (_currentEventId is null) return;
                if (!_isPaused) return;
                _isPaused = false;
                eventId = _currentEventId;
            }

            _publisher.Publish(eventId);
            RaiseStateChanged();
            _log.LogInformation("Event session resumed draining: {EventId}", eventId);
        }
        finally
        {
            _lifecycleLock.Release();
        }
    }

    /// <summary>
    /// Session checks run under _stateGate, the cloud gate outside it. eventId is filled in even
    /// when false is returned, and reason names the first failed check: a paused session while
    /// offline reports "session paused", not "offline".
    /// </summary>
    public bool IsDrainingAllowed(out string? reason, out string? eventId)
    {
        lock (_stateGate)
        {
            eventId = _currentEventId;
            if (eventId is null) { reason = "no active event"; return false; }
            if (_isPaused) { reason = "session paused"; return false; }
        }
        return IsCloudDrainPermitted(out reason);
    }

    // The cloud upload gate — mode, subscription, sign-in, connectivity,
    // token. Shared by the live event and the leftover-media drain.
    private bool IsCloudDrainPermitted(out string? reason)
    {
        // Checks run in a fixed order and the first failure sets the reason; a lapsed subscription
        // with no network reports "subscription lapsed". Success returns true with a null reason.
        if (_modeStoreAccessor().Current == BoothMode.OfflineStation)
        {
            reason = "booth in OfflineStation mode";
            return false;
        }
        if (_subscriptionStatus.IsLapsed)
        {
            reason = "subscription lapsed";
            return false;
        }
        // The gate releases the moment sign-in succeeds again.
        if (_signInStatus?.IsBlockedNow == true)
        {
            reason = "can't sign in";
            return false;
        }
        if (!_connectivity.IsOnline)
        {
            reason = "offline";
            return false;
        }
        if (_tokenStore.Current is null)
        {
            reason = "no token loaded";
            return false;
        }
        reason = null;
        return true;
    }

    // The single drain position decision, snapshotted per batch.
    public DrainTargets GetDrainTargets(CarryoverKind kind)
    {
        // Both values come from one lock, so the decision below works on a consistent snapshot.
        string? current;
        bool paused;
        lock (_stateGate)
        {
            current = _currentEventId;
            paused = _isPaused;
        }

        // Everything but prints waits out the cloud gate; prints drain around
        // it. A blocked cloud state yields "nothing now".
        var cloudKind = kind is not CarryoverKind.Print;
        // The returned DrainTargets then carries the gate's reason, no active event and an empty
        // carry-over list.
        if (cloudKind && !IsCloudDrainPermitted(out var reason))
            return new DrainTargets(reason, null, Array.Empty<string>());
        // Paused draining releases only the carry-over.
        var effectiveActive = cloudKind && paused ? null : current;

        // The company id scopes the list; it is null when no token is loaded.
        var carryover = _sessionRepo.ListCarryoverEvents(kind, _tokenStore.Current?.CompanyId);
        // The live event is removed from carry-over so a batch never lists it twice: active "A"
        // with carry-over ["A","B"] yields active "A" and carry-over ["B"]. When a cloud kind is
        // paused, effectiveActive is null and the list is left unfiltered.
        if (effectiveActive is not null && carryover.Count > 0)
            carryover = carryover.Where(id => !string.Equals(id, effectiveActive, StringComparison.Ordinal)).ToList();

        // A reason is given only when there is nothing to drain: "no active event and no
        // carry-over" without a live event, "session paused, no carry-over" with a paused one.
        // Prints ignore the pause, so with a live event they get it as the active target and a
        // null reason.
        return new DrainTargets(
            effectiveActive is null && carryover.Count == 0
                ? (current is null ? "no active event and no carry-over" : "session paused, no carry-over")
                : null,
            effectiveActive,
            carryover);
    }

    // A carry-over row clears once the drainer has no work for that
    // (event, kind) left, unless that event is the live one.
    public void OnCarryoverDrained(CarryoverKind kind, string eventId)
    {
        string? current;
        lock (_stateGate) current = _currentEventId;
        // Ordinal comparison; with no live session, current is null and a non-null eventId is
        // always cleared.
        if (string.Equals(current, eventId, StringComparison.Ordinal)) return;

        _sessionRepo.RemoveCarryoverKind(eventId, kind);
        _log.LogInformation("Carry-over '{Kind}' fully drained for event {EventId}; cleared", kind, eventId);
    }

    private void RaiseStateChanged()
    {
        // Copied to a local so an unsubscribe on another thread can't null it between the check
        // and the call.
        var handler = StateChanged;
        if (handler is null) return;
        // Defensive: a subscriber shouldn't be able to bubble an exception out
        // and abort the calling state-machine step.
        var subscribers = handler.GetInvocationList();
        // Each handler is called on its own, so one that throws is logged with its index and the
        // rest still run.
        for (var index = 0; index < subscribers.Length; index++)
        {
            try
            {
                ((EventHandler)subscribers[index]).Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "EventSession.StateChanged subscriber {Index} threw", index);
            }
        }
    }

    // Watch-folder membership changed: stamps a fresh watch-folder version so
    // the media feed re-scans rather than serving caches.
    private void RaiseWatchFolderChangedSignal()
    {
        string? eventId;
        string? folder;
        lock (_stateGate)
        {
            // Read after the caller's update, so after a stop both the event id and the version
            // are null.
            eventId = _currentEventId;
            folder = _currentWatchFolder;
        }
        var version = folder is not null ? ComputeWatchFolderVersion(folder) : null;
        // A throwing feed subscriber is logged and not passed on, matching RaiseStateChanged.
        try
        {
            _mediaFeedSignal.RaiseWatchFolderChanged(new WatchFolderChangedEvent(
                EventId: eventId,
                WatchFolderVersion: version));
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "EventSession.RaiseWatchFolderChanged subscriber threw");
        }
    }

    /// <summary>
    /// The Interlocked swap turns every later call into a no-op. The stop is uncancellable, uses
    /// the default drain budget and passes endSession false, so the active row survives for
    /// ResumeIfActiveAsync on the next launch. Only then is the lifecycle lock disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;

        try
        {
            await StopCoreAsync(null, endSession: false, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Failures during the stop are logged so the lock is still disposed afterwards.
            _log.LogWarning(ex, "EventSessionService.DisposeAsync StopAsync threw");
        }

        _lifecycleLock.Dispose();
    }
}
