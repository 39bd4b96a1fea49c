using SysaVan.Booth.Models;

namespace SysaVan.Booth.Services.Upload;

/// <summary>The cloud's media upload routes (DeviceMediaApiClient).</summary>
public interface IDeviceMediaApiClient
{
    Task<PresignResult> PresignAsync(PresignMediaRequest request, CancellationToken cancellationToken);
    Task<SpeedTestPresignResult> PresignSpeedTestAsync(string eventId, int sizeBytes, CancellationToken cancellationToken);
    Task<ConfirmResult> ConfirmAsync(ConfirmMediaRequest request, CancellationToken cancellationToken);
}
