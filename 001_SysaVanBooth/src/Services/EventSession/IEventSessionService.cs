namespace SysaVan.Booth.Services.EventSession;

/// <summary>
/// Closed set of start outcomes; callers switch on the nested case instead of catching exceptions.
/// AlreadyActive carries the running event's id.
/// </summary>
public abstract record EventSessionStartResult
{
    public sealed record Ok(string EventId, string WatchFolder) : EventSessionStartResult;
    public sealed record FolderMissing(string Folder) : EventSessionStartResult;
    public sealed record FolderUnreadable(string Folder, string Reason) : EventSessionStartResult;
    public sealed record AlreadyActive(string ActiveEventId) : EventSessionStartResult;
}

/// <summary>
/// Resume outcomes keep the event id even when the folder fails, unlike start results;
/// NothingToResume means no prior session exists.
/// </summary>
public abstract record EventSessionResumeResult
{
    public sealed record NothingToResume : EventSessionResumeResult;
    public sealed record Resumed(string EventId, string WatchFolder) : EventSessionResumeResult;
    public sealed record FolderMissing(string EventId, string Folder) : EventSessionResumeResult;
    public sealed record FolderUnreadable(string EventId, string Folder, string Reason) : EventSessionResumeResult;
}
