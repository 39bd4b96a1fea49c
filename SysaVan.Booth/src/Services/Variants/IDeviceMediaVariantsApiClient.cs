namespace SysaVan.Booth.Services.Variants;

/// <summary>Lists an event's media variants (DeviceMediaVariantsApiClient).</summary>
public interface IDeviceMediaVariantsApiClient
{
    Task<MediaVariantsResult> FetchAsync(string eventId, string? since, CancellationToken cancellationToken);
}
