using SysaVan.Booth.Models;

namespace SysaVan.Booth.Services.Variants;

/// <summary>
/// Outcome of a batch transforms/retry call, with named failure states the
/// shell can react to with distinct UI.
/// </summary>
public abstract record MediaTransformRetryResult
{
    /// <summary>
    /// Carries the parsed response body; the only case that represents success.
    /// </summary>
    public sealed record Ok(MediaTransformRetryResponse Body) : MediaTransformRetryResult;

    public sealed record ValidationError(int StatusCode, string Message) : MediaTransformRetryResult;

    /// <summary>
    /// Signed out or missing credentials, so it carries no message; the shell can prompt sign-in.
    /// </summary>
    public sealed record Unauthorized : MediaTransformRetryResult;

    /// <summary>User not subscribed. Distinct from <see cref="Unauthorized"/>.</summary>
    public sealed record SubscriptionRequired : MediaTransformRetryResult;

    public sealed record Forbidden(string Message) : MediaTransformRetryResult;

    public sealed record EventNotFound(string Message) : MediaTransformRetryResult;

    public sealed record ServerError(int StatusCode, string Message) : MediaTransformRetryResult;

    /// <summary>
    /// Request never produced an HTTP response, so there is no status code.
    /// </summary>
    public sealed record NetworkError(NetworkErrorKind Kind) : MediaTransformRetryResult;
}
