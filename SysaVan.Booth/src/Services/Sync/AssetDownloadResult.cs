namespace SysaVan.Booth.Services.Sync;

using System.Net;
using SysaVan.Booth.Models;

/// <summary>
/// Closed outcome type for a full-size photo/video download:
/// - <see cref="Ok"/>: file written.
/// - <see cref="Empty"/>: server returned 204 No Content (photo tombstoned mid-session).
/// - <see cref="Cancelled"/>: operation cancelled by caller (sign-out, app shutdown).
/// - <see cref="NetworkError"/>: transport failure.
/// - <see cref="ServerError"/>: unexpected HTTP status.
/// </summary>
public abstract record AssetDownloadResult
{
    /// <summary>
    /// BytesWritten is the count written to the destination file; a 204 response maps to Empty
    /// rather than Ok with zero.
    /// </summary>
    public sealed record Ok(long BytesWritten) : AssetDownloadResult;
    public sealed record Empty : AssetDownloadResult;
    public sealed record Cancelled : AssetDownloadResult;
    public sealed record NetworkError(NetworkErrorKind Kind) : AssetDownloadResult;
    /// <summary>
    /// Carries the raw HTTP status so callers can tell statuses apart without a separate case for
    /// each.
    /// </summary>
    public sealed record ServerError(System.Net.HttpStatusCode StatusCode) : AssetDownloadResult;
}
