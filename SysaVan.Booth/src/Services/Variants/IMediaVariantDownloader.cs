namespace SysaVan.Booth.Services.Variants;

/// <summary>Downloads a variant's signed URL to its cache path (MediaVariantDownloader).</summary>
public interface IMediaVariantDownloader
{
    Task<VariantDownloadResult> DownloadAsync(string signedUrl, string targetPath, CancellationToken cancellationToken);
}
