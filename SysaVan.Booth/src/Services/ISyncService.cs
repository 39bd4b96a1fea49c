namespace SysaVan.Booth.Services;

/// <summary>Syncs an event from the cloud into its local folder (RealSyncService).</summary>
public interface ISyncService
{
    Task<SyncResult> SyncAsync(string eventId, CancellationToken cancellationToken);
    DateTimeOffset? LastSyncedAt(string eventId);
}
