/*
 * Each outcome of confirming media is a nested sealed record deriving from the abstract base, so a
 * caller can pattern-match on the case and read only the data that case carries.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Http;
using Serilog;

namespace SysaVan.Booth.Models;

public abstract record ConfirmResult
{
    public sealed record Ok(ConfirmMediaResponse Response) : ConfirmResult;

    public sealed record MediaNotFound(string Message) : ConfirmResult;

    public sealed record UploadNotFound(string Message) : ConfirmResult;

    public sealed record VerificationInProgress(string Message) : ConfirmResult;

    public sealed record Forbidden(string Message) : ConfirmResult;

    /// <summary>
    /// Code is optional and stays null unless given; unlike the message-only cases, this case also
    /// keeps the status code.
    /// </summary>
    public sealed record ValidationError(int StatusCode, string Message, string? Code = null) : ConfirmResult;

    /// <summary>
    /// This case and SubscriptionRequired carry no data beyond their type.
    /// </summary>
    public sealed record Unauthorized : ConfirmResult;

    public sealed record SubscriptionRequired : ConfirmResult;

    public sealed record ServerError(int StatusCode, string Message) : ConfirmResult;

    /// <summary>
    /// No status code or message here, only the kind of network failure.
    /// </summary>
    public sealed record NetworkError(NetworkErrorKind Kind) : ConfirmResult;
}
