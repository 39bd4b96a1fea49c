namespace SysaVan.Booth.Services.Media;

/// <summary>The in-process media feed (MediaFeedSignal).</summary>
public interface IMediaFeedSignal
{
    event Action<MediaAddedEvent>? Added;
    event Action<WatchFolderChangedEvent>? WatchFolderChanged;
    event Action<MediaRemovedEvent>? Removed;

    void RaiseAdded(MediaAddedEvent e);
    void RaiseWatchFolderChanged(WatchFolderChangedEvent e);
    void RaiseRemoved(MediaRemovedEvent e);
}
