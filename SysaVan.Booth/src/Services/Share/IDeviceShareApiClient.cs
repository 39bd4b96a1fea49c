/*
 * The contract for asking the cloud to send a guest's share by SMS or email, create a QR share, or
 * share an AI collection. Each call takes a cancellation token and returns a ShareSendResult.
 */
using SysaVan.Booth.Models;

namespace SysaVan.Booth.Services.Share;

/// <summary>The cloud's guest share sends (DeviceShareApiClient).</summary>
public interface IDeviceShareApiClient
{
    Task<ShareSendResult> SendSmsAsync(DeviceShareSmsRequest request, CancellationToken cancellationToken);
    Task<ShareSendResult> SendEmailAsync(DeviceShareEmailRequest request, CancellationToken cancellationToken);
    Task<ShareSendResult> MintQrShareAsync(DeviceShareQrRequest request, CancellationToken cancellationToken);
    Task<ShareSendResult> ShareAiCollectionAsync(DeviceShareAiCollectionRequest request, CancellationToken cancellationToken);
}
