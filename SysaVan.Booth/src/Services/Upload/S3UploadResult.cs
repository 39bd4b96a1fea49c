namespace SysaVan.Booth.Services.Upload;

/// <summary>Outcome of one PUT of a file to its presigned storage URL.</summary>
public abstract record S3UploadResult
{
    public sealed record Ok : S3UploadResult;
    /// <summary>The presigned URL aged out; a fresh presign fixes it.</summary>
    public sealed record UrlExpired(string Message) : S3UploadResult;
    public sealed record Forbidden(string Message) : S3UploadResult;
    public sealed record FileGone : S3UploadResult;
    public sealed record FileSizeMismatch(long ExpectedSize, long ActualSize) : S3UploadResult;
    public sealed record ServerError(int StatusCode, string Message) : S3UploadResult;
    /// <summary>No status came back. IsTransport is false for a timeout, which says nothing about an outage.</summary>
    public sealed record NetworkError(string Message, bool IsTransport) : S3UploadResult;
}
