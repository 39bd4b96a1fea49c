using Microsoft.Extensions.Logging;
using SysaVan.Booth.Services.EventSession;
using SysaVan.Booth.Services.Imaging;
using SysaVan.Booth.Services.LocalMediaKey;
using SysaVan.Booth.Services.Media;
using SysaVan.Booth.Services.Storage;
using SysaVan.Booth.Services.Upload;

namespace SysaVan.Booth.Services.Capture.NewDesigns;

/// <summary>
/// Adds a copy already written into the New designs folder to an event's pending uploads:
/// the same decoding (width, height, a placeholder for the picture behind it), the same announcement and the same upload engine wake-up the
/// folder watcher uses, under the same rule that a photo is uploaded at most once.
/// </summary>
public sealed class NewDesignUploads : INewDesignUploads
{
    private readonly ILocalMediaKeyComputer _keys;
    private readonly IBlurhashEncoder _blurhashes;
    private readonly IUploadQueueRepository _uploads;
    private readonly IUploadQueuePublisher _publisher;
    private readonly IUploadEngineWaker _waker;
    private readonly IMediaFeedSignal _mediaFeed;
    private readonly IEventSessionService _session;
    private readonly TimeProvider _time;
    private readonly ILogger<NewDesignUploads> _log;

    public NewDesignUploads(
        ILocalMediaKeyComputer keys,
        IBlurhashEncoder blurhashes,
        IUploadQueueRepository uploads,
        IUploadQueuePublisher publisher,
        IUploadEngineWaker waker,
        IMediaFeedSignal mediaFeed,
        IEventSessionService session,
        TimeProvider time,
        ILogger<NewDesignUploads> log)
    {
        _keys = keys;
        _blurhashes = blurhashes;
        _uploads = uploads;
        _publisher = publisher;
        _waker = waker;
        _mediaFeed = mediaFeed;
        _session = session;
        _time = time;
        _log = log;
    }

    /// <inheritdoc />
    public async Task<bool> AddAsync(string eventId, string watchFolder, string path, string role, string aiStyle, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(eventId);
        ArgumentException.ThrowIfNullOrEmpty(role);

        // Only copies inside the event's New designs folder may be added; anything else is a
        // caller error and throws.
        if (!NewDesign.IsUnder(watchFolder, path))
        {
            throw new ArgumentException($"{path} isn't in the event's New designs folder", nameof(path));
        }

        // A copy can be written while its event is no longer open. Hanging it on the queue then would leave it there with nothing to clear it,
        // exactly the way a file dropped in after the event ended is left out.
        if (!string.Equals(_session.CurrentEventId, eventId, StringComparison.Ordinal))
        {
            _log.LogInformation("New design: event {EventId} isn't running; {Path} stays off the gallery", eventId, path);
            return false;
        }

        // A copy whose key can't be computed is left off the gallery and reported as not added.
        var identity = await _keys.ComputeAsync(path, watchFolder, ct).ConfigureAwait(false);
        if (identity is not LocalMediaKeyResult.Ok ok)
        {
            _log.LogWarning("New design: couldn't add {Path} to the gallery ({Result})", path, identity);
            return false;
        }

        var blurhash = await _blurhashes.ComputeAsync(path, ok.ContentType, ct).ConfigureAwait(false);
        // TryEnqueue refusing means this photo is already queued; that still counts as added, but
        // nothing is announced again, keeping each photo uploaded and announced once.
        if (!_uploads.TryEnqueue(eventId, ok.LocalMediaKey, path, ok.FileSizeBytes, ok.ContentType,
                ok.Width, ok.Height, blurhash, role, _time.GetUtcNow(), aiStyle))
        {
            _log.LogInformation("New design: {Path} is already one of event {EventId}'s photos", path, eventId);
            return true;
        }

        _log.LogInformation("New design: added {Path} to event {EventId}'s gallery as a {Role}", path, eventId, role);
        // Announce, wake the upload engine and raise the feed event only after a fresh enqueue, in
        // the same order the folder watcher uses.
        _publisher.Publish(eventId);
        _waker.Wake();
        _mediaFeed.RaiseAdded(new MediaAddedEvent(eventId, ok.LocalMediaKey, path, ok.FileSizeBytes,
            ok.ContentType, _time.GetUtcNow(), ok.Width, ok.Height, blurhash, role, aiStyle));
        return true;
    }
}
