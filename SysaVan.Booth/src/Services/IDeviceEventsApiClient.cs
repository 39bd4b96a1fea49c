using SysaVan.Booth.Models;

namespace SysaVan.Booth.Services;

/// <summary>Fetches the active device events.</summary>
public interface IDeviceEventsApiClient
{
    /// <summary>
    /// Cancellation is passed through to the request.
    /// </summary>
    Task<DeviceEventsResult> ListEventsAsync(CancellationToken cancellationToken);
}
