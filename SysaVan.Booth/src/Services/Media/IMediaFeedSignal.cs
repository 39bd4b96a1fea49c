namespace SysaVan.Booth.Services.Media;

/// <summary>In-process feed of media added, removed and watch-folder changes (MediaFeedSignal).</summary>
public interface IMediaFeedSignal
{
    event Action<MediaAddedEvent>? Added;
    void RaiseAdded(MediaAddedEvent e);
    event Action<WatchFolderChangedEvent>? WatchFolderChanged;
    void RaiseWatchFolderChanged(WatchFolderChangedEvent e);
    event Action<MediaRemovedEvent>? Removed;
    void RaiseRemoved(MediaRemovedEvent e);
}
