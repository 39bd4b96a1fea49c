namespace SysaVan.Booth.Services.LocalServer;

/// <summary>Writes a thumbnail of a photo, GIF or video to a cache path (ImageSharpThumbnailGenerator).</summary>
public interface IThumbnailGenerator
{
    /// <summary>The path written (a GIF may land beside <paramref name="cachePath"/> as .gif); null when it couldn't be made.</summary>
    Task<string?> GenerateAsync(string sourceFilePath, string contentType, string cachePath, CancellationToken ct);
}

/// <summary>Takes one still frame out of a video (FfmpegVideoFrameExtractor).</summary>
public interface IVideoFrameExtractor
{
    /// <summary>The frame written at <paramref name="stagingPath"/>; null when extraction failed.</summary>
    Task<string?> ExtractFrameAsync(string sourceFilePath, string stagingPath, CancellationToken ct);
}

/// <summary>The thumbnail of a media key, made once and cached (ThumbnailCache).</summary>
public interface IThumbnailCache
{
    Task<string?> GetOrCreateAsync(string eventId, string watchFolder, string localMediaKey, CancellationToken ct);
}

/// <summary>The file behind a media key, resolved inside its root each time (ThumbnailCache).</summary>
public interface IMediaSourceResolver
{
    string? ResolveSourcePath(string eventId, string watchFolder, string localMediaKey);
}
