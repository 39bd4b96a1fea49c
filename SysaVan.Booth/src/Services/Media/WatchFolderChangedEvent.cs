/*
 * Immutable record pairing an event ID with a watch-folder version string.
 */
namespace SysaVan.Booth.Services.Media;

public sealed record WatchFolderChangedEvent(string EventId, string WatchFolderVersion);
