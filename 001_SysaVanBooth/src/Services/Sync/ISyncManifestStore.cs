using SysaVan.Booth.Models;

namespace SysaVan.Booth.Services.Sync;

/// <summary>The synced event manifests on disk, one folder per event (members the capture area reads).</summary>
public interface ISyncManifestStore
{
    /// <summary>The event's manifest; null when it has none or it can't be read.</summary>
    Task<SyncManifest?> ReadAsync(string eventId, CancellationToken ct = default);

    /// <summary>Whether the last read of the event's manifest failed, rather than found nothing.</summary>
    bool ReadFailed(string eventId);

    /// <summary>The event's folder, which the manifest's relative asset paths resolve against.</summary>
    string GetEventDirectory(string eventId);
}
