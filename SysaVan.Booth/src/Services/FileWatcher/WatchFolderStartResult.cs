/*
 * The set of outcomes for starting folder watching: success, a missing folder, an unreadable
 * folder with a reason, or already running.
 */
namespace SysaVan.Booth.Services.FileWatcher;

public abstract record WatchFolderStartResult
{
    public sealed record Ok : WatchFolderStartResult;

    public sealed record FolderMissing(string Folder) : WatchFolderStartResult;

    public sealed record FolderUnreadable(string Folder, string Reason)
        : WatchFolderStartResult;

    public sealed record AlreadyRunning : WatchFolderStartResult;
}
