using SysaVan.Booth.Models;

namespace SysaVan.Booth.Services.Capture;

/// <summary>
/// The AI style sample pictures of a capture event, fetched by the sync once the event is
/// committed (RealSyncService, optional).
/// </summary>
public interface IAiStyleSamples
{
    /// <summary>Fetches each style's sample picture; one that won't download is left out.</summary>
    Task FetchAsync(string eventId, IReadOnlyList<SyncAiStyle>? styles, CancellationToken ct);
}
