namespace SysaVan.Booth.Models;

/// <summary>
/// Outcome of a single presign call for a media upload. One case per kind of server
/// answer, so the caller can react to each one specifically instead of folding every
/// failure into one generic message.
/// </summary>
public abstract record PresignResult
{
    /// <summary>Presign succeeded — proceed with the upload.</summary>
    public sealed record Ok(PresignMediaResponse Response) : PresignResult;

    /// <summary>
    /// The media already exists in the cloud; carries its cloud id and storage key.
    /// </summary>
    public sealed record AlreadyUploaded(
        string CloudMediaId,
        string S3Key,
        bool? SentToAi = null) : PresignResult;

    /// <summary>
    /// Permission denied, with the server-supplied message and optional code.
    /// </summary>
    public sealed record Forbidden(string Message, string? Code = null) : PresignResult;

    /// <summary>
    /// Media verification is still in progress on the server. Carries the server's message.
    /// </summary>
    public sealed record VerificationInProgress(string Message) : PresignResult;

    /// <summary>
    /// Processing on the parent media hasn't completed yet.
    /// </summary>
    public sealed record ParentNotReady(string Message) : PresignResult;

    /// <summary>
    /// The parent media no longer exists on the server.
    /// </summary>
    public sealed record ParentNotFound(string Message) : PresignResult;

    /// <summary>
    /// The media was removed on the server side.
    /// </summary>
    public sealed record MediaRemoved(string Message) : PresignResult;

    /// <summary>
    /// The request was rejected as invalid, with the status code, message and optional code.
    /// </summary>
    public sealed record ValidationError(int StatusCode, string Message, string? Code = null) : PresignResult;

    /// <summary>The request was not authorized.</summary>
    public sealed record Unauthorized : PresignResult;

    /// <summary>
    /// A subscription is required to continue uploading.
    /// </summary>
    public sealed record SubscriptionRequired : PresignResult;

    /// <summary>
    /// The storage quota was exceeded; optional details describe the usage.
    /// </summary>
    public sealed record StorageQuotaExceeded(StorageQuotaExceededDetails? Details) : PresignResult;

    /// <summary>
    /// Server-side failure, with the status code and diagnostic message.
    /// </summary>
    public sealed record ServerError(int StatusCode, string Message) : PresignResult;

    /// <summary>
    /// Transport-layer failure, distinct from <see cref="ServerError"/>.
    /// </summary>
    public sealed record NetworkError(NetworkErrorKind Kind) : PresignResult;
}
