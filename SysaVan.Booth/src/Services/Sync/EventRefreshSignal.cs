namespace SysaVan.Booth.Services.Sync;

/// <summary>A newer sync of the running event was applied while it runs.</summary>
public sealed record EventRefreshApplied(string EventId);

/// <summary>
/// How the running event's refresh stands: when it last got the dashboard's edits, whether getting
/// them keeps failing, and a change that can't apply until the event starts again.
/// </summary>
public sealed record EventRefreshStatus(string EventId, string? RunSessionId, bool KeepsFailing, DateTimeOffset? UpdatedAt, string? CantApplyLive);

/// <summary>Tells the running event's screens, camera and local server that its sync was refreshed.</summary>
public sealed class EventRefreshSignal
{
    public event Action<EventRefreshApplied>? Applied;

    public event Action<EventRefreshStatus>? StatusChanged;

    /// <summary>The latest status, for screens that open after it was raised.</summary>
    public EventRefreshStatus? Status { get; private set; }

    public void RaiseApplied(EventRefreshApplied applied) => Applied?.Invoke(applied);

    public void RaiseStatus(EventRefreshStatus status)
    {
        Status = status;
        StatusChanged?.Invoke(status);
    }
}
