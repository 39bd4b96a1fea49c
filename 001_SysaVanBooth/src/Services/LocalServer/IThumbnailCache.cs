namespace SysaVan.Booth.Services.LocalServer;

/// <summary>Makes (or finds) a photo's thumbnail on disk; null when its source can't be read.</summary>
public interface IThumbnailCache
{
    Task<string?> GetOrCreateAsync(string eventId, string watchFolder, string localMediaKey, CancellationToken ct);
}
