namespace SysaVan.Booth.Services.LocalServer;

/// <summary>Finds the file behind a media key in the event's watch folder (see <see cref="ThumbnailCache"/>).</summary>
public interface IMediaSourceResolver
{
    string? ResolveSourcePath(string eventId, string watchFolder, string localMediaKey);
}
