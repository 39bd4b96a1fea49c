using System.IO;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services.Media;
using SysaVan.Booth.Services.Storage;
using SysaVan.Booth.Services.Sync;
using SysaVan.Booth.Services.Upload;

namespace SysaVan.Booth.Services.Variants;

/// <summary>
/// Drain loop that pulls platform-transformed media variants and stages them
/// on the Booth disk so the operator can preview and print them.
/// <para>
/// <b>Concurrency.</b> Each tick asks <see cref="IUploadEngineGate.GetDrainTargets"/>
/// which events to drain. The poll loop runs at <c>VariantSync:PollIntervalSeconds</c>
/// (default 10 s).
/// </para>
/// <para>
/// <b>Cursor lifecycle.</b> The opaque cursor the platform issues is persisted
/// per-event via <see cref="IVariantMediaRepository.GetCursor"/> /
/// <see cref="IVariantMediaRepository.SetCursor"/>. The service resumes from
/// the persisted cursor on the next tick and walks every page until the
/// platform returns no next cursor. When an InvalidCursor result surfaces the
/// cursor is reset to <c>null</c> and the walk re-pulls from the start once
/// within the same tick; the local cache + upsert contract means replays are
/// no-ops.
/// </para>
/// <para>
/// <b>Event-scoped.</b> The drain runs once per gate target — the current
/// event plus any carryover events the device still holds bytes for. Each
/// target is its own cursor walk.
/// </para>
/// </summary>
public sealed class MediaVariantsPollingService : IHostedService, IAsyncDisposable
{
    public const int DefaultPollIntervalSeconds = 10;

    private readonly IUploadEngineGate _gate;
    private readonly ISyncManifestStore _manifestStore;
    private readonly IDeviceMediaVariantsApiClient _api;
    private readonly IDeviceMediaTransformFailuresApiClient _failuresApi;
    private readonly ITransformFailureStore _failureStore;
    private readonly IMediaVariantDownloader _downloader;
    private readonly IVariantMediaRepository _repo;
    private readonly IMediaFeedSignal _feed;
    private readonly IAppPaths _paths;
    private readonly TimeProvider _time;
    private readonly ILogger<MediaVariantsPollingService> _log;
    private readonly TimeSpan _interval;
    // The poll loop is cooperative via the stop token, so cancelling it and
    // joining the runner is sufficient for hosted-service stop semantics.
    private readonly CancellationTokenSource _stopCts = new();
    private Task? _runner;

    public MediaVariantsPollingService(
        IUploadEngineGate gate,
        ISyncManifestStore manifestStore,
        IDeviceMediaVariantsApiClient api,
        IDeviceMediaTransformFailuresApiClient failuresApi,
        ITransformFailureStore failureStore,
        IMediaVariantDownloader downloader,
        IVariantMediaRepository repo,
        IMediaFeedSignal feed,
        IAppPaths paths,
        IConfiguration configuration,
        ILogger<MediaVariantsPollingService> log,
        TimeProvider time)
        : this(gate, manifestStore, api, failuresApi, failureStore, downloader, repo, feed, paths, log, time,
            TimeSpan.FromSeconds(configuration.GetValue<int?>("VariantSync:PollIntervalSeconds") ?? DefaultPollIntervalSeconds))
    {
    }

    internal MediaVariantsPollingService(
        IUploadEngineGate gate,
        ISyncManifestStore manifestStore,
        IDeviceMediaVariantsApiClient api,
        IDeviceMediaTransformFailuresApiClient failuresApi,
        ITransformFailureStore failureStore,
        IMediaVariantDownloader downloader,
        IVariantMediaRepository repo,
        IMediaFeedSignal feed,
        IAppPaths paths,
        ILogger<MediaVariantsPollingService> log,
        TimeProvider time,
        TimeSpan interval)
    {
        _gate = gate;
        _manifestStore = manifestStore;
        _api = api;
        _failuresApi = failuresApi;
        _failureStore = failureStore;
        _downloader = downloader;
        _repo = repo;
        _feed = feed;
        _paths = paths;
        _log = log;
        _time = time;
        // A zero or negative interval would make PeriodicTimer throw, so anything not strictly
        // positive falls back to the 10 s default.
        _interval = interval > TimeSpan.Zero ? interval : TimeSpan.FromSeconds(DefaultPollIntervalSeconds);
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // A second start is ignored, so only one runner loop ever exists per instance.
        if (_runner is not null) return Task.CompletedTask;
        _log.LogInformation("MediaVariantsPolling starting; interval={Interval}", _interval);
        // The runner is started with CancellationToken.None so the host's start token cannot
        // cancel the loop; only _stopCts stops it.
        _runner = Task.Run(() => RunAsync(_stopCts.Token), CancellationToken.None);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Cancel may run after DisposeAsync has already disposed the source, so
        // ObjectDisposedException is swallowed and stop stays repeatable.
        try { _stopCts.Cancel(); } catch (ObjectDisposedException) { }
        if (_runner is null) return;
        // The host's token bounds only the wait; if it fires first, the runner keeps running until
        // it sees the stop token.
        try { await _runner.WaitAsync(cancellationToken).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        catch (Exception ex) { _log.LogWarning(ex, "MediaVariantsPolling runner faulted during stop"); }
    }

    public async ValueTask DisposeAsync()
    {
        try { _stopCts.Cancel(); } catch (ObjectDisposedException) { }
        if (_runner is not null)
        {
            try
            {
                // Dispose waits at most 2 s and never throws; a runner still busy after that is
                // left to finish on its own.
                await _runner.WaitAsync(TimeSpan.FromSeconds(2), CancellationToken.None).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                _log.LogWarning("MediaVariantsPolling runner did not exit within dispose budget; orphaning");
            }
            catch { /* runner already exited with an exception we don't care about at this point */ }
        }
        // The source is disposed after the wait so a runner still running cannot observe a
        // disposed token mid-wait.
        _stopCts.Dispose();
    }

    private async Task RunAsync(CancellationToken ct)
    {
        // The injected TimeProvider drives the timer so tests can advance time; the first tick
        // fires one interval after start, not at once.
        using var timer = new PeriodicTimer(_interval, _time);
        try
        {
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                // Any failure other than shutdown is logged and the loop carries on, so one bad
                // tick never stops later polling.
                try { await PollOnceAsync(ct).ConfigureAwait(false); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
                catch (Exception ex)
                {
                    _log.LogError(ex, "MediaVariantsPolling tick threw — continuing");
                }
            }
        }
        catch (OperationCanceledException) { return; }
    }

    /// <summary>Single tick: drains every variant target. Visible to tests.</summary>
    internal async Task<int> PollOnceAsync(CancellationToken ct)
    {
        // An empty target set means nothing to drain this tick; the reason is logged at debug
        // level only.
        var targets = _gate.GetDrainTargets(CarryoverKind.Variant);
        if (targets.IsEmpty)
        {
            _log.LogDebug("MediaVariantsPolling: skipped ({Reason})",
                targets.Reason ?? "no active online event");
            return 0;
        }

        int total = 0;
        // Targets in the gate's order: the current event and any carryover
        // events the device still holds bytes for.
        foreach (var eventId in targets.OrderedEventIds())
        {
            // Originals-only events: no drain, no cursor walk, no
            // transform-failure refresh. A carryover event is done at once.
            var visibility = await ReadVisibilityAsync(eventId, ct).ConfigureAwait(false);
            // A null visibility means the manifest read failed, which is distinct from an
            // originals_only event, so the event is retried rather than marked drained.
            if (visibility is null) continue; // transient manifest-read failure — retry next tick
            if (visibility == "originals_only")
            {
                if (targets.IsCarryover(eventId))
                    _gate.OnCarryoverDrained(CarryoverKind.Variant, eventId);
                continue;
            }

            // Refreshing failures runs even when the variant walk stopped early, so failure status
            // stays current while downloads are stuck.
            var (added, caughtUp) = await DrainVariantsAsync(eventId, ct).ConfigureAwait(false);
            // Refresh the failed-transform set independently of the variant
            // cursor walk. Best-effort — a failure leaves the prior set in place.
            await RefreshTransformFailuresAsync(eventId, ct).ConfigureAwait(false);
            total += added;
            // A carryover event is released only after a full caught-up walk; a partial walk
            // leaves its bytes held for the next tick.
            if (targets.IsCarryover(eventId) && caughtUp)
            {
                // All variants downloaded: the carryover event is drained.
                _gate.OnCarryoverDrained(CarryoverKind.Variant, eventId);
            }
        }
        return total;
    }

    /// <summary>
    /// Cursor-walks one event's variant feed. The bool is <c>true</c> only
    /// when the walk reached the last page AND every variant it named is now
    /// local — the precondition for collecting that event's carryover bytes.
    /// A transient fetch miss returns <c>false</c> so the drain re-tries.
    /// </summary>
    private async Task<(int Added, bool CaughtUp)> DrainVariantsAsync(string eventId, CancellationToken ct)
    {
        int added = 0;
        // A null cursor means start from the first page of the event's feed.
        var cursor = _repo.GetCursor(eventId);
        // InvalidCursor recovery happens at most once per tick (per event):
        // drop the persisted cursor, pull from the start. If the cursor is still
        // rejected on the very next pull, abort and let the next tick try again.
        bool resetOnInvalidCursor = false;

        // Cancellation is also checked here so a long multi-page walk ends promptly between pages.
        while (!ct.IsCancellationRequested)
        {
            var result = await _api.FetchAsync(eventId, cursor, ct).ConfigureAwait(false);
            switch (result)
            {
                case MediaVariantsResult.Ok ok:
                    // Per-page precondition: the cursor only advances once EVERY
                    // variant has downloaded (or was already on disk). On a miss
                    // we keep the cursor here so the next tick re-walks the page
                    // and tries again — otherwise a transient single-variant
                    // failure would silently drop that variant forever once
                    // nextCursor moved past it.
                    bool pageFullyDownloaded = true;
                    foreach (var variant in ok.Page.Variants)
                    {
                        var (downloaded, wasNew) = await ProcessVariantAsync(eventId, variant, ct).ConfigureAwait(false);
                        if (!downloaded)
                        {
                            pageFullyDownloaded = false;
                            // Stopping at the first miss keeps later variants on this page for the
                            // re-walk; earlier ones are skipped next time as already on disk.
                            break;
                        }
                        if (wasNew) added++;
                    }
                    if (!pageFullyDownloaded)
                    {
                        // Leave the persisted cursor alone so the next tick
                        // re-walks this page and tries again.
                        return (added, CaughtUp: false);
                    }
                    // Reaching the last page does not persist a null cursor, so the next tick
                    // resumes from the last saved page and sees only newer variants.
                    if (ok.Page.NextCursor is null) return (added, CaughtUp: true);
                    // Advance in-memory so the next pull starts past this page.
                    cursor = ok.Page.NextCursor;
                    // Persist after every successful page so a crash mid-walk
                    // does not force a re-pull from the start on the next tick.
                    // The cursor is fully opaque — we never parse it, just feed
                    // it back on the next fetch.
                    _repo.SetCursor(eventId, cursor, _time.GetUtcNow());
                    continue;
                case MediaVariantsResult.InvalidCursor invalidCursor:
                    if (resetOnInvalidCursor)
                    {
                        _log.LogWarning("MediaVariantsPolling: cursor still invalid after reset for event {EventId} — backing off", eventId);
                        return (added, CaughtUp: false);
                    }
                    _log.LogWarning("MediaVariantsPolling: invalid cursor for event {EventId} — re-pulling from start", eventId);
                    // The reset is persisted at once, so a walk that ends early still restarts
                    // from the beginning next tick, not from the rejected cursor.
                    _repo.SetCursor(eventId, null, _time.GetUtcNow());
                    cursor = null;
                    resetOnInvalidCursor = true;
                    continue;
                case MediaVariantsResult.Unauthorized:
                case MediaVariantsResult.SubscriptionRequired:
                    // Stop this event's walk for this tick; the next poll tick
                    // tries again.
                    return (added, CaughtUp: false);
                case MediaVariantsResult.Forbidden f:
                    // Event-scoped 403: don't retry this event this tick.
                    _log.LogWarning("MediaVariantsPolling: 403 for event {EventId}: {Message}", eventId, f.Message);
                    return (added, CaughtUp: false);
                case MediaVariantsResult.EventNotFound nf:
                    _log.LogWarning("MediaVariantsPolling: 404 for event {EventId}: {Message}", eventId, nf.Message);
                    return (added, CaughtUp: false);
                // Any other result, including a rate limit or network error, ends this event's
                // walk as not caught up; it is retried next tick.
                default:
                    _log.LogDebug("MediaVariantsPolling: transient fetch result {Result} for event {EventId}", result.GetType().Name, eventId);
                    return (added, CaughtUp: false);
            }
        }
        // Reached only on cancellation between pages; the walk counts as not caught up.
        return (added, CaughtUp: false);
    }

    /// <summary>Pull of the per-event transform-failure set (no cursor &mdash; one fetch
    /// per drained event). Best-effort: any failure keeps the prior set.</summary>
    private async Task RefreshTransformFailuresAsync(string eventId, CancellationToken ct)
    {
        try
        {
            var result = await _failuresApi.FetchAsync(eventId, ct).ConfigureAwait(false);
            if (result is MediaTransformFailuresResult.Ok ok)
            {
                _failureStore.Replace(eventId, ok.Body.Failures);
                return;
            }
            _log.LogDebug("MediaVariantsPolling: transform-failures fetch returned {Result} for event {EventId} — keeping prior set",
                result.GetType().Name, eventId);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "MediaVariantsPolling: transform-failures refresh threw for event {EventId} — keeping prior set", eventId);
        }
    }

    /// <summary>
    /// Stages one variant. The first bool is <c>true</c> when the variant is now
    /// verifiably local (already on disk, or just downloaded) — the gate the
    /// caller uses to advance the cursor, so a transient miss here makes the
    /// next tick re-walk the page rather than silently skipping the variant.
    /// The second bool tells whether a NEW cache entry was written this tick.
    /// </summary>
    private async Task<(bool Downloaded, bool WasNew)> ProcessVariantAsync(
        string eventId, MediaVariantDto variant, CancellationToken ct)
    {
        if (!VariantLocalMediaKeyConstants.Pattern.IsMatch(variant.LocalMediaKey))
        {
            _log.LogWarning("MediaVariantsPolling: skipping variant with unexpected key '{Key}'", variant.LocalMediaKey);
            // Rows with a malformed key can never succeed; treat as "processed"
            // so the cursor still advances past them.
            return (true, false);
        }

        // Already on disk? Short-circuit.
        var existing = _repo.TryGetByKey(eventId, variant.LocalMediaKey);
        // A repository row whose file has since vanished from disk is downloaded again instead of
        // being trusted.
        if (existing is not null && File.Exists(existing.CachePath))
        {
            return (true, false);
        }

        var targetPath = VariantCacheLayout.VariantCachePath(_paths, eventId, variant.LocalMediaKey, variant.FileName);
        var download = await _downloader.DownloadAsync(variant.SignedUrl, targetPath, ct).ConfigureAwait(false);
        if (download is not VariantDownloadResult.Ok ok)
        {
            if (download is VariantDownloadResult.Cancelled)
            {
                // A cancelled download reports a miss, so the cursor stays put and the page is
                // re-walked after restart.
                return (false, false);
            }
            // Log and report the miss; the caller stops this page and the
            // next poll tick re-walks it with a fresh URL.
            _log.LogWarning("MediaVariantsPolling: download failed ({Result}) for variant {Key}",
                download.GetType().Name, variant.LocalMediaKey);
            return (false, false);
        }

        // Upsert runs only after bytes are on disk, so a repository row never points at a download
        // that failed.
        var wasNew = _repo.Upsert(
            variant.LocalMediaKey,
            variant.MediaId,
            variant.ParentMediaId,
            eventId,
            variant.VariantType,
            variant.FileName,
            variant.ContentType,
            variant.Width ?? 0,
            variant.Height ?? 0,
            targetPath,
            _time.GetUtcNow(),
            variant.PrintSourceUrl);
        // MediaAdded is raised only for new rows, so re-downloading a missing file for an existing
        // key does not announce it again.
        if (wasNew) RaiseMediaAdded(eventId, variant, targetPath, ok.BytesWritten);
        return (true, wasNew);
    }

    /// <summary>
    /// Reads the event's visibility from its cached sync manifest.
    /// <para>
    /// Returns <c>GuestMediaVisibility.Normalize(manifest.Branding.GuestMediaVisibility)</c>
    /// on success, or <c>null</c> when the manifest could not be read — the
    /// caller then skips the whole event THIS tick and retries next tick.
    /// </para>
    /// </summary>
    private async Task<string?> ReadVisibilityAsync(string eventId, CancellationToken ct)
    {
        try
        {
            var manifest = await _manifestStore.ReadAsync(eventId, ct).ConfigureAwait(false);
            // A missing manifest or branding block is passed to Normalize as null rather than
            // treated as a read failure.
            return GuestMediaVisibility.Normalize(manifest?.Branding?.GuestMediaVisibility);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogDebug(ex, "MediaVariantsPolling: manifest read failed for {EventId}; skipping this tick", eventId);
            return null;
        }
    }

    private void RaiseMediaAdded(string eventId, MediaVariantDto variant, string cachePath, long bytesWritten)
    {
        try
        {
            _feed.RaiseAdded(new MediaAddedEvent(
                EventId: eventId,
                LocalMediaKey: variant.LocalMediaKey,
                FilePath: cachePath,
                FileSizeBytes: bytesWritten,
                ContentType: variant.ContentType,
                Timestamp: _time.GetUtcNow(),
                Width: variant.Width ?? 0,
                Height: variant.Height ?? 0,
                Blurhash: string.Empty));
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "MediaVariantsPolling: MediaAdded raise failed for {Key}", variant.LocalMediaKey);
        }
    }
}
