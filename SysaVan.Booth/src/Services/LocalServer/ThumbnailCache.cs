using System.Collections.Concurrent;
using SysaVan.Booth.Services.Imaging;
using SysaVan.Booth.Services.Storage;
using SysaVan.Booth.Services.Variants;

namespace SysaVan.Booth.Services.LocalServer;

/// <summary>
/// Lazy thumbnail cache for the LAN server.
///
/// Upload-queue rows: original or guest-edit output — <see cref="MediaCacheLayout.ThumbnailCachePath"/>
/// then <see cref="ForOriginalAsync"/> or <see cref="ForGuestEditAsync"/>.
///
/// Variant-sourced rows (SPEC §11.2): materialised variant — <see cref="VariantCacheLayout.VariantThumbnailCachePath"/>
/// then <see cref="ForVariantAsync"/>. No <c>IUploadQueueRepository</c> row exists.
///
/// Concurrency: multiple simultaneous cache misses share one in-flight render and one thumbnail file.
/// </summary>
public sealed class ThumbnailCache : IThumbnailCache, IMediaSourceResolver
{
    private readonly IUploadQueueRepository _uploads;
    private readonly IVariantMediaRepository _variants;
    private readonly IThumbnailGenerator _generator;
    private readonly IAppPaths _paths;

    /// <summary>
    /// Keys ignore case, so two cache paths differing only in case share one render slot.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<Task<string?>>> _rendering =
        new(StringComparer.OrdinalIgnoreCase);

    public ThumbnailCache(
        IUploadQueueRepository uploads,
        IVariantMediaRepository variants,
        IThumbnailGenerator generator,
        IAppPaths paths)
    {
        _uploads = uploads;
        _variants = variants;
        _generator = generator;
        _paths = paths;
    }

    /// <summary>
    /// Resolved source path for the acquire path. An upload-queue row wins over a variant, mirroring
    /// <see cref="GetOrCreateAsync"/>. Re-resolved on every request and never trusted (SPEC §6.4);
    /// returns null when the resolved file does not exist.
    /// </summary>
    public string? ResolveSourcePath(string eventId, string watchFolder, string localMediaKey)
    {
        string? path;
        if (_uploads.TryGetByEventAndKey(eventId, localMediaKey) is not { } row)
        {
            // A variant is served only when its parent lies in the watch folder; with a null watch
            // folder it is never served.
            path = _variants.TryGetByKey(eventId, localMediaKey) is { } variant
                && watchFolder is not null
                && _variants.IsParentInWatchFolder(eventId, variant.ParentMediaId, watchFolder)
                ? variant.CachePath
                : null;
        }
        else if (row.IsGuestEdit)
        {
            path = SafePathResolver.ResolveStoredAbsoluteWithinRoot(_paths.GuestEditsDirectory, row.FilePath);
        }
        else
        {
            path = watchFolder is null ? null : ResolveAgainstWatchRoot(watchFolder, row.FilePath);
        }

        // Existence is checked last, so a row whose file was deleted resolves to null, not a stale
        // path.
        return path is null || !File.Exists(path) ? null : path;
    }

    /// <inheritdoc />
    public Task<string?> GetOrCreateAsync(string eventId, string watchFolder, string localMediaKey, CancellationToken ct)
    {
        // Same precedence as ResolveSourcePath: an upload row shadows a variant with the same key.
        return _uploads.TryGetByEventAndKey(eventId, localMediaKey) is not { } row
            ? ForVariantAsync(eventId, watchFolder, localMediaKey, ct)
            : row.IsGuestEdit
                ? ForGuestEditAsync(eventId, row, ct)
                : ForOriginalAsync(eventId, watchFolder, row, ct);
    }

    /// <summary>
    /// Original media — <c>file_path</c> is resolved against the watch root.
    /// </summary>
    internal Task<string?> ForOriginalAsync(string eventId, string watchFolder, UploadQueueRow row, CancellationToken ct) =>
        CachedOrRenderedAsync(
            eventId,
            ResolveAgainstWatchRoot(watchFolder, row.FilePath),
            row,
            ct);

    private Task<string?> ForGuestEditAsync(string eventId, UploadQueueRow row, CancellationToken ct) =>
        CachedOrRenderedAsync(
            eventId,
            SafePathResolver.ResolveStoredAbsoluteWithinRoot(_paths.GuestEditsDirectory, row.FilePath),
            row,
            ct);

    private async Task<string?> CachedOrRenderedAsync(
        string eventId,
        string? safeSourcePath,
        UploadQueueRow row,
        CancellationToken ct)
    {
        // The source must exist before any cached thumbnail is returned, so deleting a source
        // stops its thumbnail from being served.
        if (safeSourcePath == null || !File.Exists(safeSourcePath))
        {
            return null;
        }

        var cachePath = MediaCacheLayout.ThumbnailCachePath(_paths, eventId, row.LocalMediaKey);
        if (File.Exists(cachePath))
        {
            return cachePath;
        }

        // Animated GIFs cache as .gif so the served content-type matches the bytes — a still frame
        // must never travel inside a ".jpg".
        var gifPath = Path.ChangeExtension(cachePath, ".gif");
        // For example "abc.jpg" is also looked up as "abc.gif", because the generator may have
        // written either.
        if (File.Exists(gifPath))
        {
            return gifPath;
        }

        return await RenderOnceAsync(safeSourcePath, row.ContentType, cachePath, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Render-or-await: every concurrent miss for the same cache path shares ONE generator
    /// invocation, so nothing writes the same thumbnail twice. The render is held in a
    /// <c>Lazy</c> (default <c>LazyThreadSafetyMode.ExecutionAndPublication</c>), so only one
    /// render is ever started per slot.
    /// </summary>
    private Task<string?> RenderOnceAsync(string sourcePath, string? contentType, string cachePath, CancellationToken ct)
    {
        // Removed by key and value: a removal keyed by `cachePath` alone could evict a
        // *successor* render of the same key under its own in-flight awaiters.
        var render = _rendering.GetOrAdd(cachePath, path => new Lazy<Task<string?>>(() =>
            _generator.GenerateAsync(sourcePath, contentType, path, CancellationToken.None)));

        // The shared task is read after GetOrAdd, so a caller whose factory lost the race still
        // awaits the winner's render.
        var task = render.Value;

        // The shared render runs with `CancellationToken.None` — a disconnecting requester must
        // not cancel the render a concurrent waiter shares. Each slot evicts itself once it has
        // completed.
        _ = task.ContinueWith(
            _ => _rendering.TryRemove(new KeyValuePair<string, Lazy<Task<string?>>>(cachePath, render)),
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);

        // WaitAsync lets this caller stop waiting on cancellation without affecting the shared
        // render.
        return task.WaitAsync(ct);
    }

    /// <summary>
    /// Variant media (SPEC §11.2) — <see cref="VariantMediaRow.CachePath"/> is absolute.
    /// DB-only lookup; no filesystem walk. Returns null when the row is absent, the parent row is
    /// out of scope, or the source path does not exist.
    /// </summary>
    internal async Task<string?> ForVariantAsync(string eventId, string watchFolder, string localMediaKey, CancellationToken ct)
    {
        var row = _variants.TryGetByKey(eventId, localMediaKey);
        if (row is null
            || watchFolder is null
            || !_variants.IsParentInWatchFolder(eventId, row.ParentMediaId, watchFolder)
            || !System.IO.File.Exists(row.CachePath))
        {
            return null;
        }

        var cachePath = VariantCacheLayout.VariantThumbnailCachePath(_paths, eventId, localMediaKey);
        if (File.Exists(cachePath))
        {
            return cachePath;
        }

        return await RenderOnceAsync(row.CachePath, row.ContentType, cachePath, ct).ConfigureAwait(false);
    }

    /// <summary>Resolves a stored path only when it lies within the watch root.</summary>
    private static string? ResolveAgainstWatchRoot(string watchRoot, string absolutePath)
    {
        string fullRoot;
        try
        {
            fullRoot = Path.GetFullPath(watchRoot);
        }
        catch (Exception ex) when (ex is ArgumentException or PathTooLongException or NotSupportedException)
        {
            return null;
        }

        string rel;
        try
        {
            rel = Path.GetRelativePath(fullRoot, absolutePath);
        }
        catch (ArgumentException)
        {
            return null;
        }

        // A relative path starting with ".." or rooted, for example on another drive, lies outside
        // the watch root and is refused.
        if (rel.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(rel))
        {
            return null;
        }

        return SafePathResolver.ResolveWithinRoot(fullRoot, rel);
    }
}
