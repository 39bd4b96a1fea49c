using SysaVan.Booth.Models;

namespace SysaVan.Booth.Services.Sync;

/// <summary>Reads the saved sync of an event from <c>&lt;data&gt;/sync/events/&lt;id&gt;/</c> (SyncManifestStore).</summary>
public interface ISyncManifestStore
{
    /// <summary>Null when the event has no saved sync, or when reading it failed (see <see cref="ReadFailed"/>).</summary>
    Task<SyncManifest?> ReadAsync(string eventId, CancellationToken cancellationToken = default);

    /// <summary>Whether the last read of this event's manifest raised rather than found nothing.</summary>
    bool ReadFailed(string eventId);

    DateTimeOffset? LastSyncedAt(string eventId);

    string GetEventDirectory(string eventId);
}
