using Microsoft.Extensions.Logging;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services.Sync;

namespace SysaVan.Booth.Services.Capture.Kiosk;

/// <summary>
/// Keeps each AI style's sample picture under <c>&lt;data&gt;/ai-style-samples/&lt;event&gt;/&lt;effect&gt;.jpg</c>,
/// outside the event folder a sync swaps out.
/// </summary>
public sealed class AiStyleSamples : IAiStyleSamples
{
    private readonly IBrandingAssetDownloader _downloader;
    private readonly IAppPaths _paths;
    private readonly ILogger<AiStyleSamples> _log;

    public AiStyleSamples(IBrandingAssetDownloader downloader, IAppPaths paths, ILogger<AiStyleSamples> log)
    {
        _downloader = downloader;
        _paths = paths;
        _log = log;
    }

    public async Task FetchAsync(string eventId, IReadOnlyList<SyncAiStyle>? styles, CancellationToken ct)
    {
        var folder = Path.Combine(_paths.DataDirectory, "ai-style-samples", eventId);
        foreach (var style in styles ?? [])
        {
            // Effect ids are checked on read (StudioSessionAiValues.IsStyleId), so they name a file.
            if (style.Sample is not { } url || !Uri.TryCreate(url, UriKind.Absolute, out _)) continue;
            Directory.CreateDirectory(folder);
            var result = await _downloader.DownloadAsync(url, Path.Combine(folder, style.EffectId + ".jpg"), ct).ConfigureAwait(false);
            if (result is not AssetDownloadResult.Ok)
                _log.LogWarning("Sync for {EventId}: AI style {EffectId}'s sample not fetched ({Result})", eventId, style.EffectId, result);
        }
    }
}
