namespace SysaVan.Booth.Services.Sync;

/// <summary>Downloads a signed asset URL to a file (BrandingAssetDownloader).</summary>
public interface IBrandingAssetDownloader
{
    Task<AssetDownloadResult> DownloadAsync(string signedUrl, string targetFilePath, CancellationToken cancellationToken);
}
