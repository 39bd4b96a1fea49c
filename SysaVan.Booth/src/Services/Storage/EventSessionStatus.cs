namespace SysaVan.Booth.Services.Storage;

/// <summary>Typed <c>event_session.status</c>; see <see cref="EventSessionStatusWire"/>.</summary>
public enum EventSessionStatus
{
    Active,
    Stopped,
}
