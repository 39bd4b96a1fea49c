/*
 * Resolves a booth local-media key for an event to a design file on disk and reads its size.
 * PathOf decodes the key with NewDesign.FileOf, finds the event's watch folder, resolves the name
 * inside that folder's new-designs subfolder and requires the file to exist; MediaOf builds on
 * PathOf and identifies the image with ImageSharp.
 */
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Services.EventSession;
using SysaVan.Booth.Services.LocalServer;
using SysaVan.Booth.Services.Storage;
using SixLabors.ImageSharp;

namespace SysaVan.Booth.Services.Capture.NewDesigns;

public sealed class NewDesignFiles : INewDesignFiles
{
    private readonly IEventSessionService _session;
    private readonly IEventSessionRepository _sessions;
    private readonly ILogger<NewDesignFiles> _log;

    public NewDesignFiles(IEventSessionService session, IEventSessionRepository sessions, ILogger<NewDesignFiles> log)
    {
        _session = session;
        _sessions = sessions;
        _log = log;
    }

    /// <summary>
    /// Null when the key isn't a design's, the event has no watch folder, the name won't resolve
    /// inside the folder, or the file is missing.
    /// </summary>
    public string? PathOf(string eventId, string localMediaKey)
    {
        // The design's file, contained to the watch folder's new-designs folder.
        if (NewDesign.FileOf(localMediaKey) is not { } name ||
            WatchFolderOf(eventId) is not { } watchFolder ||
            SafePathResolver.ResolveWithinRoot(NewDesign.FolderOf(watchFolder), name) is not { } path ||
            !File.Exists(path)) return null;
        return path;
    }

    public (string ContentType, int Width, int Height)? MediaOf(string eventId, string localMediaKey)
    {
        if (PathOf(eventId, localMediaKey) is not { } path) return null;

        try
        {
            // Identify reads the image's dimensions without decoding its pixels; the type is
            // reported as JPEG because FileNameFor names every design .jpg.
            var info = Image.Identify(path);
            return ("image/jpeg", info.Width, info.Height);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or SixLabors.ImageSharp.UnknownImageFormatException
            or SixLabors.ImageSharp.InvalidImageContentException)
        {
            // An unreadable or undecodable file is logged and treated as absent rather than
            // thrown.
            _log.LogWarning(ex, "New design: couldn't read {Path}", path);
            return null;
        }
    }

    /// <summary>The watch folder of a session — the current one cached, else the database's.</summary>
    private string? WatchFolderOf(string eventId) =>
        string.Equals(eventId, _session.CurrentEventId, StringComparison.Ordinal)
            ? _session.CurrentWatchFolder ?? _sessions.GetWatchFolder(eventId)
            : _sessions.GetWatchFolder(eventId);
}
