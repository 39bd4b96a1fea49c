namespace SysaVan.Booth.Services.Variants;

/// <summary>Fetches and retries an event's failed AI transforms (DeviceMediaTransformFailuresApiClient).</summary>
public interface IDeviceMediaTransformFailuresApiClient
{
    Task<MediaTransformFailuresResult> FetchAsync(string eventId, CancellationToken cancellationToken);
    Task<MediaTransformRetryResult> RetryAsync(string eventId, Guid regenRequestId, IReadOnlyList<string> mediaIds, CancellationToken cancellationToken);
}
