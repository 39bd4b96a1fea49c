namespace SysaVan.Booth.Services.Sync;

/// <summary>A newer sync of the running event was applied while it runs.</summary>
public sealed record EventRefreshApplied(string EventId);

/// <summary>Tells the running event's screens, camera and local server that its sync was refreshed.</summary>
public sealed class EventRefreshSignal
{
    public event Action<EventRefreshApplied>? Applied;

    public void RaiseApplied(EventRefreshApplied applied) => Applied?.Invoke(applied);
}
