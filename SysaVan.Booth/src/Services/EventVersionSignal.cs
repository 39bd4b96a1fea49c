namespace SysaVan.Booth.Services;

/// <summary>
/// The cloud's last-modified stamp of the running event, as the heartbeat reports it; the
/// running-event refresh compares it with the synced one.
/// </summary>
public sealed class EventVersionSignal
{
    public event Action<string, string>? Raised;

    public void Raise(string eventId, string modifiedAt) => Raised?.Invoke(eventId, modifiedAt);
}
