using SysaVan.Booth.Services.Sync;

namespace SysaVan.Booth.Services.Variants;

/// <summary>
/// A variant is fetched like a branding asset: one signed GET to a temp file, renamed on
/// success. This hands the work to <see cref="IBrandingAssetDownloader"/> and maps its outcome.
/// </summary>
public sealed class MediaVariantDownloader : IMediaVariantDownloader
{
    private readonly IBrandingAssetDownloader _downloader;

    public MediaVariantDownloader(IBrandingAssetDownloader downloader) => _downloader = downloader;

    public async Task<VariantDownloadResult> DownloadAsync(string signedUrl, string targetPath, CancellationToken cancellationToken)
        => await _downloader.DownloadAsync(signedUrl, targetPath, cancellationToken).ConfigureAwait(false) switch
        {
            AssetDownloadResult.Ok ok => new VariantDownloadResult.Ok(ok.BytesWritten),
            AssetDownloadResult.Empty => new VariantDownloadResult.Empty(),
            AssetDownloadResult.Cancelled => new VariantDownloadResult.Cancelled(),
            AssetDownloadResult.NetworkError n => new VariantDownloadResult.NetworkError(n.Kind),
            AssetDownloadResult.ServerError s => new VariantDownloadResult.ServerError(s.StatusCode),
            var other => throw new InvalidOperationException("Unknown download result " + other),
        };
}
