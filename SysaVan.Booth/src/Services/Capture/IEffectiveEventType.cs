using SysaVan.Booth.Models;

namespace SysaVan.Booth.Services.Capture;

/// <summary>Whether an event runs as Capture or Share, from its manifest (<see cref="EffectiveEventType"/>).</summary>
public interface IEffectiveEventType
{
    void SelectOnHome(string? eventId);

    string? SelectedOnHome { get; }

    Task<EventType> GetAsync(CancellationToken ct = default);

    Task<EventType?> OfSyncedAsync(string eventId, CancellationToken ct = default);
}
