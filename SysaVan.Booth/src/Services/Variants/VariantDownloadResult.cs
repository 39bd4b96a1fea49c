using SysaVan.Booth.Models;

namespace SysaVan.Booth.Services.Variants;

/// <summary>Outcome of downloading one variant into the variant cache (as <c>AssetDownloadResult</c>).</summary>
public abstract record VariantDownloadResult
{
    public sealed record Ok(long BytesWritten) : VariantDownloadResult;
    public sealed record Empty : VariantDownloadResult;
    public sealed record Cancelled : VariantDownloadResult;
    public sealed record NetworkError(NetworkErrorKind Kind) : VariantDownloadResult;
    public sealed record ServerError(System.Net.HttpStatusCode StatusCode) : VariantDownloadResult;
}
