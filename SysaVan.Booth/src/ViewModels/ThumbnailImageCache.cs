using System.Collections.Concurrent;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Services.LocalServer;

namespace SysaVan.Booth.ViewModels;

/// <summary>
/// Decoded thumbnails for one event's captures in the roster: a decoded thumbnail OR
/// nothing — the placeholder stays where the image goes until it lands.
/// </summary>
/// <remarks>
/// Decoding matters as much as the cache: the capture files are full-resolution originals.
/// DecodePixelWidth tells WIC to sample at thumbnail size while decoding, so a long roster
/// holds megabytes of pixel data rather than gigabytes.
///
/// Cache key is (event, local_media_key): a roster rebuild for a live event must not
/// reload pixels it already holds. A request that finds no file gets null, and that null is
/// held for <see cref="RetryAfter"/> rather than re-reading a file known to be absent.
/// </remarks>
public sealed class ThumbnailImageCache
{
    /// <summary>How long a media key without a file waits before the cache asks again.</summary>
    public static readonly TimeSpan RetryAfter = TimeSpan.FromSeconds(15);

    /// <summary>
    /// One completed null task serves the no-folder and cooldown paths, so those paths allocate
    /// nothing.
    /// </summary>
    private static readonly Task<ImageSource?> _none = Task.FromResult<ImageSource?>(null);

    private readonly IThumbnailCache _thumbnails;
    private readonly TimeProvider _time;
    private readonly ILogger _log;
    private readonly int _decodePixelWidth;
    private readonly int _capacity;
    private readonly object _gate = new();
    private readonly Dictionary<string, ImageSource> _images = new(StringComparer.Ordinal);
    private readonly Queue<string> _insertionOrder = new();
    private readonly Dictionary<string, Task<ImageSource?>> _loading = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTimeOffset> _failedAt = new(StringComparer.Ordinal);
    private string? _eventId;

    public ThumbnailImageCache(
        IThumbnailCache thumbnails,
        TimeProvider time,
        ILogger log,
        int decodePixelWidth,
        int capacity)
    {
        _thumbnails = thumbnails;
        _time = time;
        _log = log;
        _decodePixelWidth = decodePixelWidth;
        _capacity = capacity;
    }

    /// <summary>The decoded thumbnail, or null — and a load has been started for it.</summary>
    public ImageSource? TryGet(string eventId, string watchFolder, string localMediaKey)
    {
        GetOrStart(eventId, watchFolder, localMediaKey, out ImageSource? cached);
        return cached;
    }

    /// <summary>
    /// The decoded thumbnail once it exists, or null when nothing can be shown for this row.
    /// Callers MUST treat null as "keep the placeholder", never as an error.
    /// </summary>
    public Task<ImageSource?> GetAsync(string eventId, string watchFolder, string localMediaKey)
    {
        return GetOrStart(eventId, watchFolder, localMediaKey, out _);
    }

    /// <summary>
    /// Drop every decoded thumbnail, so the next event starts cold.
    /// </summary>
    public void Clear()
    {
        lock (_gate)
        {
            ClearLocked();
            _eventId = null;
        }
    }

    private Task<ImageSource?> GetOrStart(string eventId, string watchFolder, string localMediaKey, out ImageSource? cached)
    {
        cached = null;
        // A null folder gets null with no load started and nothing recorded for the key.
        if (watchFolder is null)
        {
            return _none;
        }

        lock (_gate)
        {
            // A change of event drops everything held for the previous one.
            if (!string.Equals(_eventId, eventId, StringComparison.Ordinal))
            {
                ClearLocked();
                _eventId = eventId;
            }

            if (_images.TryGetValue(localMediaKey, out cached))
            {
                return Task.FromResult<ImageSource?>(cached);
            }

            // Concurrent requests for the same key share one in-flight task, so each file is
            // decoded only once.
            if (_loading.TryGetValue(localMediaKey, out Task<ImageSource?>? inFlight))
            {
                return inFlight;
            }

            // A key that found no image within the last 15 seconds gets null at once. After that
            // the next request loads it again.
            if (_failedAt.TryGetValue(localMediaKey, out DateTimeOffset failedAt)
                && _time.GetUtcNow() - failedAt < RetryAfter)
            {
                return _none;
            }

            Task<ImageSource?> load = LoadAsync(eventId, watchFolder, localMediaKey);
            // A load that finished synchronously already ran its completion under this same
            // re-entrant lock. Recording it would leave a finished task in _loading that nothing
            // removes.
            if (!load.IsCompleted)
            {
                _loading[localMediaKey] = load;
            }

            return load;
        }
    }

    private async Task<ImageSource?> LoadAsync(string eventId, string watchFolder, string localMediaKey)
    {
        ImageSource? image = null;
        try
        {
            // Task.Run keeps the file work off the calling thread. The work is not cancellable.
            string? path = await Task.Run(() => _thumbnails.GetOrCreateAsync(eventId, watchFolder, localMediaKey, CancellationToken.None))
                .ConfigureAwait(false);
            if (path is not null)
            {
                image = Decode(path, _decodePixelWidth);
            }
        }
        catch (Exception ex)
        {
            // Any failure is logged at Debug and treated as "no image", so it gets the same
            // cooldown as a missing file.
            _log.LogDebug(ex, "Thumbnail load failed for {LocalMediaKey}", localMediaKey);
        }

        lock (_gate)
        {
            // Removed before the event check, so a stale entry never blocks a later load of this
            // key.
            _loading.Remove(localMediaKey);

            // The roster's event advanced while this decoded. A late image for the OLD event
            // must not re-warm a roster that just cleared itself (and, for the null case, must
            // not stamp a cooldown under an event that no longer exists).
            if (!string.Equals(_eventId, eventId, StringComparison.Ordinal))
            {
                return image;
            }

            if (image is null)
            {
                _failedAt[localMediaKey] = _time.GetUtcNow();
                return null;
            }

            _failedAt.Remove(localMediaKey);
            _images[localMediaKey] = image;
            _insertionOrder.Enqueue(localMediaKey);
            // Eviction is first-in-first-out, not least-recently-used. With capacity 3, a fourth
            // image drops the first one inserted even if it was just read.
            while (_images.Count > _capacity && _insertionOrder.Count > 0)
            {
                _images.Remove(_insertionOrder.Dequeue());
            }
        }

        return image;
    }

    /// <summary>
    /// Decode to a FROZEN image at the given decode width. Frozen so it can be handed to
    /// the UI thread from the loading thread without a cross-thread
    /// InvalidOperationException.
    /// </summary>
    internal static ImageSource Decode(string path, int decodePixelWidth)
    {
        // FileShare.Delete keeps a replacement of the file from racing into a decode failure.
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

        BitmapImage image = new();
        image.BeginInit();
        // OnLoad reads the whole stream inside EndInit, so disposing the stream on return does not
        // lose pixels.
        image.CacheOption = BitmapCacheOption.OnLoad;
        // Only the width is set, so WPF scales the height to keep the aspect ratio.
        image.DecodePixelWidth = decodePixelWidth;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Caller must hold _gate. Loads already running are not cancelled. They see the changed event
    /// id when they finish and store nothing.
    /// </summary>
    private void ClearLocked()
    {
        _images.Clear();
        _insertionOrder.Clear();
        _loading.Clear();
        _failedAt.Clear();
    }
}
