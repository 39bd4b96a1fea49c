namespace SysaVan.Booth.Services.Sync;

/// <summary>Fetches an event's sync envelope from the cloud (DeviceSyncApiClient).</summary>
public interface IDeviceSyncApiClient
{
    Task<SyncApiResult> FetchAsync(string eventId, CancellationToken cancellationToken);
}
