using Microsoft.Extensions.Logging;
using SysaVan.Booth.Services.Storage;

namespace SysaVan.Booth.Services.Media;

// Applies a dashboard "remove media" request in the booth: record the durable
// tombstone set, stop any still-waiting upload/print among the removed keys, then
// raise the feed signal for each removed key so live surfaces drop the items.
public sealed class RemovedMediaApplier : IRemovedMediaApplier
{
    private readonly IRemovedMediaRepository _removed;
    private readonly IUploadQueueRepository _uploads;
    private readonly IPrintQueueRepository _prints;
    private readonly IMediaFeedSignal _feed;
    private readonly TimeProvider _time;
    private readonly ILogger<RemovedMediaApplier> _log;

    public RemovedMediaApplier(
        IRemovedMediaRepository removed,
        IUploadQueueRepository uploads,
        IPrintQueueRepository prints,
        IMediaFeedSignal feed,
        TimeProvider time,
        ILogger<RemovedMediaApplier> log)
    {
        _removed = removed;
        _uploads = uploads;
        _prints = prints;
        _feed = feed;
        _time = time;
        _log = log;
    }

    /// <summary>
    /// Returns only the keys Record reports back; later steps and signals use that list, not the
    /// raw input keys.
    /// </summary>
    public IReadOnlyList<string> Apply(string eventId, IEnumerable<string> localMediaKeys)
    {
        var now = _time.GetUtcNow();

        // 1) Durable tombstone first.
        var recorded = _removed.Record(eventId, localMediaKeys, now);
        // Nothing newly recorded means no queues are touched and no signals fire, so an empty or
        // repeated request has no further effect.
        if (recorded.Count == 0) return recorded;

        // 2) Stop photo-derived work that is still waiting for these photos.
        var uploadsStopped = _uploads.ClearRemoved(eventId, recorded, now);
        // Uploads and prints use the same timestamp as the tombstone, so all three records agree
        // on when the removal happened.
        var printsCancelled = _prints.CancelQueuedForKeys(eventId, recorded, now);

        _log.LogInformation(
            "Removed media: {Count} photo(s) removed from event {EventId} on the dashboard; {Uploads} waiting upload(s) stopped, {Prints} queued print(s) cancelled",
            recorded.Count, eventId, uploadsStopped, printsCancelled);

        // 3) One signal per removed key for live surfaces.
        foreach (var key in recorded)
        {
            // Raised after the queues are cleared, so a surface reacting to the signal no longer
            // finds pending work for the key.
            _feed.RaiseRemoved(new MediaRemovedEvent(eventId, key));
        }
        return recorded;
    }
}
