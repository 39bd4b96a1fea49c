using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Services.EventSession;

namespace SysaVan.Booth.Services.Sync;

/// <summary>
/// Gets the dashboard's edits into the running event: when the heartbeat reports a version of the
/// running event other than the synced one, syncs it again and tells the event's screens.
/// </summary>
public sealed class RunningEventRefresh : IHostedService
{
    private readonly EventVersionSignal _versions;
    private readonly EventRefreshSignal _refresh;
    private readonly IEventSessionService _session;
    private readonly ISyncService _sync;
    private readonly ISyncManifestStore _manifests;
    private readonly TimeProvider _time;
    private readonly ILogger<RunningEventRefresh> _log;
    // One refresh at a time; a heartbeat during a refresh is dropped, the next one asks again.
    private int _running;

    public RunningEventRefresh(EventVersionSignal versions, EventRefreshSignal refresh, IEventSessionService session,
        ISyncService sync, ISyncManifestStore manifests, TimeProvider time, ILogger<RunningEventRefresh> log)
    {
        _versions = versions;
        _refresh = refresh;
        _session = session;
        _sync = sync;
        _manifests = manifests;
        _time = time;
        _log = log;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _versions.Raised += OnVersion;
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _versions.Raised -= OnVersion;
        return Task.CompletedTask;
    }

    private void OnVersion(string eventId, string modifiedAt) => _ = RefreshAsync(eventId, modifiedAt);

    internal async Task RefreshAsync(string eventId, string modifiedAt)
    {
        if (!string.Equals(_session.CurrentEventId, eventId, StringComparison.Ordinal)) return;
        if (Interlocked.Exchange(ref _running, 1) == 1) return;
        try
        {
            var before = await _manifests.ReadAsync(eventId).ConfigureAwait(false);
            if (before is not null && string.Equals(before.EventVersion, modifiedAt, StringComparison.Ordinal)) return;

            var result = await _sync.SyncAsync(eventId, CancellationToken.None).ConfigureAwait(false);
            var runSessionId = _session.CurrentRunSessionId;
            if (result is not SyncResult.Ok)
            {
                _log.LogWarning("Refresh of the running event {EventId} failed: {Result}", eventId, result);
                _refresh.RaiseStatus(new EventRefreshStatus(eventId, runSessionId, KeepsFailing: true,
                    _refresh.Status?.EventId == eventId ? _refresh.Status.UpdatedAt : null, _refresh.Status?.CantApplyLive));
                return;
            }

            var after = await _manifests.ReadAsync(eventId).ConfigureAwait(false);
            // The event's type decides how the whole run works, so a change waits for the next start.
            var cantApplyLive = before is not null && after is not null && !string.Equals(before.Type, after.Type, StringComparison.OrdinalIgnoreCase)
                ? "The event type changed. It applies when the event starts again."
                : null;
            _refresh.RaiseApplied(new EventRefreshApplied(eventId));
            _refresh.RaiseStatus(new EventRefreshStatus(eventId, runSessionId, KeepsFailing: false, _time.GetUtcNow(), cantApplyLive));
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Refresh of the running event {EventId} threw", eventId);
        }
        finally
        {
            Volatile.Write(ref _running, 0);
        }
    }
}
