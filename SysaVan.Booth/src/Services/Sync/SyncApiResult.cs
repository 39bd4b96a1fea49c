namespace SysaVan.Booth.Services.Sync;

using SysaVan.Booth.Models;

/// <summary>
/// Closed sum returned by <see cref="ISyncApi"/> for non-download calls (pair, manifest, events).
/// Callers are expected to pattern-match on every case.
/// </summary>
public abstract record SyncApiResult
{
    public sealed record Ok(SyncEnvelope Envelope) : SyncApiResult;
    public sealed record ValidationError(int StatusCode, string Message) : SyncApiResult;
    public sealed record Forbidden(string Message) : SyncApiResult;
    public sealed record EventNotFound(string Message) : SyncApiResult;
    /// <summary>
    /// Unauthorized and SubscriptionRequired carry no message, so callers must branch on the case
    /// alone.
    /// </summary>
    public sealed record Unauthorized : SyncApiResult;
    public sealed record SubscriptionRequired : SyncApiResult;
    public sealed record ServerError(int StatusCode, string Message) : SyncApiResult;
    /// <summary>
    /// Transport failures carry only a kind and no status, since no HTTP response was received.
    /// </summary>
    public sealed record NetworkError(NetworkErrorKind Kind) : SyncApiResult;
}
