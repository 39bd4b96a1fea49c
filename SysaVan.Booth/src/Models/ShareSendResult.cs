/*
 * Outcomes of a share send, modelled as nested records derived from one abstract base so callers
 * can pattern-match on the variant type.
 */
namespace SysaVan.Booth.Models;

public abstract record ShareSendResult
{
    public sealed record Ok(IReadOnlyList<string> LogIds) : ShareSendResult;
    public sealed record OkQr(string ShareShortCode) : ShareSendResult;
    /// <summary>
    /// Code defaults to null, so callers may give only a status code and reason.
    /// </summary>
    public sealed record PermanentFailure(int StatusCode, string? Reason, string? Code = null) : ShareSendResult;
    public sealed record TransientFailure(int StatusCode, string? Reason) : ShareSendResult;
    /// <summary>
    /// These variants carry no data; the variant type alone is the result.
    /// </summary>
    public sealed record InProgress : ShareSendResult;
    public sealed record Unauthorized : ShareSendResult;
    public sealed record SubscriptionLapsed : ShareSendResult;
    public sealed record AiNotEnabled : ShareSendResult;
}
