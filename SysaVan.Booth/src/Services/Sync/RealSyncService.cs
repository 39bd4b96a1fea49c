using System.Net.Http;
using System.Runtime.Versioning;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services.Capture;
using SysaVan.Booth.Services.Capture.Studio;
using SysaVan.Booth.Services.Media;
using SysaVan.Booth.Services.Storage;
using Microsoft.Extensions.Logging;

namespace SysaVan.Booth.Services.Sync;

/// <summary>
/// Real sync: calls the cloud, stages every asset in a sibling folder of the
/// event folder, and only commits (manifest + swap) if everything succeeds.
/// On failure the staging folder is removed.
/// </summary>
public sealed partial class RealSyncService : ISyncService
{
    // At most one in-flight sync per event id. Callers of SyncAsync join
    // whichever sync is already running for that event.

    internal const int CommitAttempts = 3;
    private const int CommitRetryBaseDelayMs = 100;

    private readonly IDeviceSyncApiClient _api;
    private readonly IBrandingAssetDownloader _downloader;
    private readonly ISyncManifestStore _store;
    private readonly TimeProvider _time;
    private readonly ILogger<RealSyncService> _log;
    private readonly Action<string, string> _moveDirectory;
    private readonly ITrialWatermarkState? _trialWatermark;
    private readonly Func<bool>? _isLapsed;
    private readonly ICaptureEventPrinting? _capturePrinting;
    private readonly IEventSessionRepository? _sessions;
    private readonly IRemovedMediaApplier? _removedMedia;
    private readonly IAiStyleSamples? _aiStyleSamples;

    // Seam for the built-in asset lookup. Default (null) = BuiltInStudioAssets.Find.
    private readonly Func<string, string?> _builtInAsset;

    public RealSyncService(
        IDeviceSyncApiClient api,
        IBrandingAssetDownloader downloader,
        ISyncManifestStore store,
        TimeProvider time,
        ILogger<RealSyncService> log,
        ITrialWatermarkState? trialWatermark = null,
        Func<bool>? isLapsed = null,
        ICaptureEventPrinting? capturePrinting = null,
        IEventSessionRepository? sessions = null,
        IRemovedMediaApplier? removedMedia = null,
        IAiStyleSamples? aiStyleSamples = null)
        : this(api, downloader, store, time, log, Directory.Move,
            trialWatermark, isLapsed, capturePrinting, sessions,
            removedMedia: removedMedia, aiStyleSamples: aiStyleSamples) { }

    /// <param name="isLapsed">When a sync fails against an unreachable cloud,
    /// true means this booth's subscription is known to be inactive — the
    /// saved manifest must NOT be used, and the failure surfaces instead.
    /// Optional.</param>
    /// <param name="capturePrinting">
    /// Re-derives the active capture's print options after a committed sync.
    /// Optional.
    /// </param>
    /// <param name="sessions">
    /// Names the active session, so a sync for some other event never
    /// touches this capture's print options.
    /// </param>
    internal RealSyncService(
        IDeviceSyncApiClient api,
        IBrandingAssetDownloader downloader,
        ISyncManifestStore store,
        TimeProvider time,
        ILogger<RealSyncService> log,
        Action<string, string> moveDirectory,
        ITrialWatermarkState? trialWatermark = null,
        Func<bool>? isLapsed = null,
        ICaptureEventPrinting? capturePrinting = null,
        IEventSessionRepository? sessions = null,
        Func<string, string?>? builtInAsset = null,
        IRemovedMediaApplier? removedMedia = null,
        IAiStyleSamples? aiStyleSamples = null)
    {
        _api = api;
        _downloader = downloader;
        _store = store;
        _time = time;
        _log = log;
        _moveDirectory = moveDirectory;
        _trialWatermark = trialWatermark;
        _isLapsed = isLapsed;
        _capturePrinting = capturePrinting;
        _sessions = sessions;
        _builtInAsset = builtInAsset ?? BuiltInStudioAssets.Find;
        _removedMedia = removedMedia;
        _aiStyleSamples = aiStyleSamples;
    }

    public DateTimeOffset? LastSyncedAt(string eventId) => _store.LastSyncedAt(eventId);

    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, Task<SyncResult>>
        _inFlight = new(StringComparer.Ordinal);

    public Task<SyncResult> SyncAsync(string eventId, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(eventId))
            return Task.FromResult<SyncResult>(new SyncResult.Failed("Missing event ID."));
        // Checked only before joining or starting; once a sync is running the token is not
        // observed, because the shared sync runs without it.
        if (cancellationToken.IsCancellationRequested)
            return Task.FromCanceled<SyncResult>(cancellationToken);

        // Join a live sync for this event rather than starting a second one
        // (see _inFlight above). If the one we joined fails, we fail with it.
        while (true)
        {
            if (_inFlight.TryGetValue(eventId, out var existing))
                return existing;

            // RunContinuationsAsynchronously keeps joined callers' continuations off the thread
            // that calls TrySetResult, so the coalescing task finishes its own cleanup before any
            // caller code runs.
            var pending = new TaskCompletionSource<SyncResult>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // Another caller may have added an entry between TryGetValue and here; looping sends
            // this caller to join that task instead of starting a second sync for the same event.
            if (!_inFlight.TryAdd(eventId, pending.Task))
                continue; // lost a race; take the join path

            // Fire-and-forget is deliberate: RunCoalescedAsync catches everything and routes it
            // into pending, so nothing is lost by discarding this task.
            _ = RunCoalescedAsync(eventId, pending);
            return pending.Task;
        }
    }

    private async Task RunCoalescedAsync(string eventId, TaskCompletionSource<SyncResult> pending)
    {
        try
        {
            // Runs without the first caller's token: that caller may go away
            // before the commit lands, and joined callers still need the result.
            var result = await RunOnceAsync(eventId, CancellationToken.None).ConfigureAwait(false);
            // Removed before the TCS completes, so a caller that gets the finished result and
            // immediately calls SyncAsync again starts a fresh sync instead of joining the
            // completed task. Removal on the exception path below keeps a failed sync from pinning
            // the entry forever.
            _inFlight.TryRemove(eventId, out _);
            pending.TrySetResult(result);
        }
        catch (Exception ex)
        {
            _inFlight.TryRemove(eventId, out _);
            pending.TrySetException(ex);
        }
    }

    /// <summary>
    /// Re-derives the active session's print options from the event as the
    /// sync just committed it, when that is this capture's event. A failure
    /// here never fails the sync: the new folder is already committed, and
    /// the active session simply keeps its current options.
    /// </summary>
    private async Task ApplyCapturePrintingAsync(string eventId, CancellationToken cancellationToken)
    {
        if (_capturePrinting is null || _sessions is null) return;

        try
        {
            // Only the event of the active session gets its print options re-derived; a sync for
            // any other event leaves the capture untouched.
            var active = _sessions.GetActive();
            if (active is null || !string.Equals(active.EventId, eventId, StringComparison.Ordinal))
                return;

            // Runs after commit, so its failure is logged below and never turns the committed sync
            // into a failure.
            await _capturePrinting.ApplyAsync(eventId, null, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex,
                "Sync committed for event {EventId}, but its auto print choices weren't applied",
                eventId);
        }
    }

    private async Task<SyncResult?> TryUseSavedSyncAsync(
        string eventId,
        NetworkErrorKind kind)
    {
        // The subscription state this booth has already seen overrules a
        // saved manifest: lapsed means the manifest must not reopen an event.
        if (_isLapsed?.Invoke() ?? false)
        {
            _log.LogInformation(
                "Sync for {EventId}: cloud unreachable ({Kind}) and the subscription is lapsed; not using the saved sync",
                eventId, kind);
            return null;
        }

        SyncManifest? saved;
        try
        {
            // CancellationToken.None because this fallback runs on the shared sync path, which is
            // never cancelled.
            saved = await _store.ReadAsync(eventId, CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex,
                "Sync for {EventId}: cloud unreachable and the saved sync is unreadable", eventId);
            // Null from any check here tells the caller there is no usable saved sync, so the
            // original network failure is reported instead.
            return null;
        }

        if (saved == null)
        {
            _log.LogInformation(
                "Sync for {EventId}: cloud unreachable ({Kind}) and this PC has no saved sync",
                eventId, kind);
            return null;
        }

        // A saved manifest only reopens the event while today, in the booth's local time zone,
        // falls inside the event's dates.
        if (!OfflineStartWindow.Contains(saved, _time.GetUtcNow(), _time.LocalTimeZone))
        {
            _log.LogInformation(
                "Sync for {EventId}: cloud unreachable ({Kind}) and today is outside the event's dates ({Start} to {End}); not using the saved sync",
                eventId, kind, saved.StartDate, saved.EndDate);
            return null;
        }

        _log.LogInformation(
            "Sync for {EventId}: cloud unreachable ({Kind}); using the sync saved {SyncedAt}",
            eventId, kind, saved.SyncedAt);
        return new SyncResult.UsingSaved(saved.SyncedAt);
    }

    private static SyncManifest BuildManifest(
        SyncEnvelope envelope,
        IReadOnlyList<SyncManifestAsset> assets,
        DateTimeOffset syncedAt)
    {
        return new SyncManifest
        {
            SchemaVersion = 10,
            EventId = envelope.Event.Id,
            ShortCode = envelope.Event.ShortCode,
            Name = envelope.Event.Name,
            Type = envelope.Event.Type,
            StartDate = envelope.Event.StartDate,
            EndDate = envelope.Event.EndDate,
            PublicGalleryUrl = envelope.Event.PublicGalleryUrl,
            SharingStationUrl = envelope.Event.SharingStationUrl,
            Branding = envelope.Branding,
            Assets = assets,
            SyncedAt = syncedAt,
            Capture = envelope.Capture,
            EventVersion = envelope.EventVersion,
        };
    }

    /// <summary>
    /// Copies the build's own copy of <paramref name="asset"/> to
    /// <paramref name="targetPath"/>. False when the build doesn't carry it or
    /// the copy fails, so the caller downloads it instead.
    /// </summary>
    private bool TryStageBuiltIn(SyncAsset asset, string targetPath, string eventId)
    {
        // A null result means the build carries no copy, and the caller downloads the asset
        // instead.
        var builtIn = _builtInAsset(asset.LogicalName);
        if (builtIn is null) return false;

        try
        {
            // overwrite: true replaces whatever an earlier attempt left at the target.
            File.Copy(builtIn, targetPath, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.LogWarning(ex,
                "Asset {LogicalName}: the built-in copy couldn't be used for event {EventId}; downloading it",
                asset.LogicalName, eventId);
            return false;
        }
    }

    /// <summary>
    /// The per-asset sync file name. Sanitises <see cref="SyncAsset.LogicalName"/>
    /// down to a plain Windows file component. Invalid path characters are
    /// replaced with '_', and a leading dot is rewritten as '_' so the result
    /// isn't a hidden dot-file. The extension is mapped from the content type.
    /// </summary>
    internal static string BuildAssetFileName(SyncAsset asset)
    {
        // Blank or whitespace names fall back to "asset". Two assets whose names sanitise alike
        // map to the same file, and the last one written wins.
        var safe = string.IsNullOrWhiteSpace(asset.LogicalName) ? "asset" : asset.LogicalName;
        foreach (var c in Path.GetInvalidFileNameChars()) safe = safe.Replace(c, '_');
        // Only a single leading dot is rewritten: "..x" becomes "_.x".
        if (safe.StartsWith('.')) safe = "_" + safe[1..];

        // Unknown or null content types get ".bin", so for example "image/png" gives "logo.png"
        // while "text/plain" gives "logo.bin".
        return safe + MapExtension(asset.ContentType);
    }

    private static string MapExtension(string? contentType) => contentType?.ToLowerInvariant() switch
    {
        "image/png" => ".png",
        "image/jpg" or "image/jpeg" => ".jpg",
        "image/webp" => ".webp",
        "image/gif" => ".gif",
        "image/svg+xml" => ".svg",
        "video/mp4" => ".mp4",
        "audio/mpeg" => ".mp3",
        "audio/wav" or "audio/x-wav" => ".wav",
        "audio/ogg" => ".ogg",
        "audio/mp4" or "audio/x-m4a" => ".m4a",
        "font/ttf" or "application/x-font-ttf" => ".ttf",
        "font/otf" or "application/vnd.ms-opentype" => ".otf",
        "font/woff" or "application/font-woff" => ".woff",
        "font/woff2" or "application/font-woff2" => ".woff2",
        _ => ".bin"
    };

    /// <summary>
    /// Replaces <paramref name="finalDir"/> with <paramref name="stagingDir"/>.
    ///
    /// Failure leaves <paramref name="finalDir"/> as it was — the *old* folder is
    /// moved aside to a backup name and put back on rollback — so a re-sync that
    /// can't swap never strands the event without its manifest or assets.
    /// </summary>
    private void CommitStaging(string stagingDir, string finalDir)
    {
        if (Directory.Exists(finalDir))
        {
            // An eight-hex-char suffix, for example "evt.tmp-old-3fa2b9c1", keeps repeated commits
            // from colliding with a backup an earlier commit couldn't delete.
            var backup = finalDir + ".tmp-old-" + Guid.NewGuid().ToString("N")[..8];

            // The old folder must be moved aside before the staging folder can take its name.
            // Directory.Move fails when the destination already exists.
            _moveDirectory(finalDir, backup);
            try
            {
                _moveDirectory(stagingDir, finalDir);
            }
            catch
            {
                // Restore the previous manifest if we still can. If that also fails the
                // event is already broken, so the original exception is the useful signal.
                try { _moveDirectory(backup, finalDir); } catch { /* preserve original */ }
                // Rethrows the swap failure, not the restore failure, whichever of the two
                // happened last.
                throw;
            }
            // Reached only after the new folder is in place; a leftover backup is logged by
            // TryDelete rather than failing an already committed sync.
            TryDelete(backup);
        }
        else
        {
            _moveDirectory(stagingDir, finalDir);
        }
    }

    private static string BuildStagingPath(string finalDir)
    {
        var parent = Path.GetDirectoryName(finalDir)
            ?? throw new InvalidOperationException("finalDir has no parent");
        var name = Path.GetFileName(finalDir);
        // Sibling of the final folder, so the later Directory.Move stays on the same volume. A
        // leading dot plus a GUID keeps concurrent or abandoned stagings from clashing, e.g.
        // ".tmp-evt-<32 hex>".
        return Path.Combine(parent, $".tmp-{name}-{Guid.NewGuid():N}");
    }

    /// <summary>
    /// Downloads the event's custom stickers into <c>stickers/</c>, keyed by
    /// sticker id. A file cached by the previous sync is reused; otherwise the
    /// sticker is downloaded. A sticker that can't be cached is left out
    /// rather than failing the sync.
    /// </summary>
    private async Task StageGuestEditStickersAsync(
        SyncGuestEdit? guestEdit,
        string finalDir,
        string stagingDir,
        string eventId,
        CancellationToken ct)
    {
        if (guestEdit is null || guestEdit.CustomStickers.Count == 0) return;

        var stickersDir = Path.Combine(stagingDir, "stickers");
        Directory.CreateDirectory(stickersDir);

        var reused = 0;
        var downloaded = 0;
        foreach (var sticker in guestEdit.CustomStickers)
        {
            var fileName = GuestEditStickers.FileName(sticker.Id);
            if (fileName is null)
            {
                // Contract says id is a UUID; skip rather than guess a path.
                _log.LogWarning("Sticker id {StickerId} for event {EventId} isn't a UUID; skipped",
                    sticker.Id, eventId);
                continue;
            }

            var target = Path.Combine(stickersDir, fileName);
            // A non-null cached path means the previous committed folder already holds this
            // sticker, so it is copied instead of downloaded again.
            var previous = GuestEditStickers.CachedPath(finalDir, sticker.Id);
            try
            {
                if (previous is not null)
                {
                    // Reuse the previous sync's file for this sticker.
                    File.Copy(previous, target, overwrite: true);
                    reused++;
                    continue;
                }

                var result = await _downloader.DownloadAsync(
                    sticker.Url, target, ct).ConfigureAwait(false);
                if (result is AssetDownloadResult.Ok)
                {
                    downloaded++;
                    continue;
                }
                // A non-Ok result may come from cancellation; throwing here makes cancellation
                // abort the sync instead of quietly dropping the sticker.
                ct.ThrowIfCancellationRequested();
                _log.LogWarning("Sticker {StickerId} for event {EventId} not cached ({Result}); left out",
                    sticker.Id, eventId, result);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log.LogWarning(ex, "Sticker {StickerId} for event {EventId} not cached; left out",
                    sticker.Id, eventId);
            }
            // Reached only when the sticker wasn't cached. It removes any partial file so a
            // half-written sticker never lands in the committed folder.
            try { File.Delete(target); } catch (Exception ex) when (ex is not OperationCanceledException) { }
        }

        _log.LogInformation("Stickers for event {EventId}: {Downloaded} downloaded, {Reused} reused",
            eventId, downloaded, reused);
    }

    private void TryDelete(string dir)
    {
        try
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Failed to clean up staging dir {Path}", dir);
        }
    }

    internal static string NetworkErrorCopy(NetworkErrorKind kind) => kind switch
    {
        NetworkErrorKind.NoInternet => "No internet connection. Reconnect and try again.",
        NetworkErrorKind.Timeout => "Network timeout - Unable to connect to server",
        _ => "Network error. Try syncing again."
    };

    /// <summary>
    /// Operator-facing copy for a failed sync API call.
    /// </summary>
    internal static string MapApiFailureMessage(SyncApiResult result) => result switch
    {
        SyncApiResult.Forbidden
            => "This event isn't available for your booth.",
        SyncApiResult.EventNotFound
            => "Event not found. It may have been deleted or archived.",
        SyncApiResult.ValidationError v
            => v.Message ?? "Sync rejected by server.",
        SyncApiResult.Unauthorized
            => "SysaVan can't sign in to your account.",
        SyncApiResult.SubscriptionRequired
            => "Subscription required to sync.",
        SyncApiResult.ServerError s
            => $"Server error ({s.StatusCode}). Try syncing again.",
        SyncApiResult.NetworkError n
            => NetworkErrorCopy(n.Kind),
        _ => "Sync failed. Try again.",
    };
}
