/*
 * Abstract record base whose nested sealed records each describe one outcome. Ok carries states
 * keyed by string. The other five describe failures: two carry status codes, and one carries a
 * network error kind.
 */
using System.Collections.Generic;
using SysaVan.Booth.Models;

namespace SysaVan.Booth.Services.Capture.Share;

public abstract record AiVideoStatesResult
{
    public sealed record Ok(IReadOnlyDictionary<string, AiVideoState> States) : AiVideoStatesResult;

    public sealed record Refused(int StatusCode, string Reason) : AiVideoStatesResult;

    public sealed record Unauthorized : AiVideoStatesResult;

    public sealed record SubscriptionRequired : AiVideoStatesResult;

    public sealed record ServerError(int StatusCode, string Message) : AiVideoStatesResult;

    public sealed record NetworkError(NetworkErrorKind Kind) : AiVideoStatesResult;
}
