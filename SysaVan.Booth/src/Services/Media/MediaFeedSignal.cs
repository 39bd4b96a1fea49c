/*
 * Publishes media-added, watch-folder-changed and media-removed notifications as plain .NET
 * events; each Raise method invokes the current subscribers synchronously on the caller's thread,
 * and raising with no subscribers does nothing.
 */
namespace SysaVan.Booth.Services.Media;

public sealed class MediaFeedSignal : IMediaFeedSignal
{
    public event Action<MediaAddedEvent>? Added;

    public void RaiseAdded(MediaAddedEvent e) => Added?.Invoke(e);

    public event Action<WatchFolderChangedEvent>? WatchFolderChanged;

    public void RaiseWatchFolderChanged(WatchFolderChangedEvent e) =>
        WatchFolderChanged?.Invoke(e);

    public event Action<MediaRemovedEvent>? Removed;

    public void RaiseRemoved(MediaRemovedEvent e) => Removed?.Invoke(e);

    /// <summary>
    /// Counts attached handlers through the invocation list, returning 0 when none are attached;
    /// the two helpers below do the same for their events.
    /// </summary>
    internal static int HandlerCount(MediaFeedSignal signal) =>
        signal.Added?.GetInvocationList().Length ?? 0;

    internal static int WatchFolderChangedHandlerCount(MediaFeedSignal signal) =>
        signal.WatchFolderChanged?.GetInvocationList().Length ?? 0;

    internal static int RemovedHandlerCount(MediaFeedSignal signal) =>
        signal.Removed?.GetInvocationList().Length ?? 0;
}
