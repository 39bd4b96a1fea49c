using SysaVan.Booth.Services.Capture.Share;

namespace SysaVan.Booth.Services;

/// <summary>States of an event's AI videos (DeviceAiVideoStatesApiClient).</summary>
public interface IDeviceAiVideoStatesApiClient
{
    Task<AiVideoStatesResult> FetchAsync(string eventId, IReadOnlyList<string> printIds, CancellationToken cancellationToken);
}
