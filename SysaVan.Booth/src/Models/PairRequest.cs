using System.Text.Json.Serialization;

namespace SysaVan.Booth.Models;

/// <summary>Wire body of the pairing request.</summary>
public sealed class PairRequest
{
    /// <summary>
    /// The JSON name, not the property name, is what the wire sees; renaming the property is safe,
    /// changing this string is not.
    /// </summary>
    [JsonPropertyName("code")]
    public string Code { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to an empty string rather than null, so the body always carries the key even when
    /// the caller never set it.
    /// </summary>
    [JsonPropertyName("installId")]
    public string InstallId { get; init; } = string.Empty;

    /// <summary>Station platform; <c>null</c> when it could not be determined.</summary>
    [JsonPropertyName("platform")]
    public string? Platform { get; init; }

    [JsonPropertyName("deviceName")]
    public string DeviceName { get; init; } = string.Empty;
}

/// <summary>Wire reply of a successful pairing request.</summary>
public sealed class PairResponse
{
    /// <summary>
    /// Empty only when the reply omitted the token; a successful pairing should not be treated as
    /// usable while this is empty.
    /// </summary>
    [JsonPropertyName("token")]
    public string Token { get; init; } = string.Empty;

    [JsonPropertyName("device")]
    public PairResponseDevice Device { get; init; } = new();
}

/// <summary>
/// Device identity returned by pairing; its three fields line up with those saved in StoredAuth.
/// </summary>
public sealed class PairResponseDevice
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = string.Empty;

    [JsonPropertyName("companyId")]
    public string CompanyId { get; init; } = string.Empty;

    [JsonPropertyName("deviceName")]
    public string DeviceName { get; init; } = string.Empty;
}

/// <summary>
/// Outcome of a pairing attempt. Discriminated union so callers can
/// switch exhaustively rather than guess from exception types.
/// </summary>
public abstract record PairResult
{
    /// <summary>Pairing succeeded.</summary>
    public sealed record Ok(PairResponse Response) : PairResult;

    /// <summary>The code was rejected.</summary>
    public sealed record InvalidOrExpired(string ServerMessage) : PairResult;

    /// <summary>Too many attempts. <c>RetryAfter</c> is null if the server didn't say.</summary>
    public sealed record RateLimited(TimeSpan? RetryAfter) : PairResult;

    /// <summary>Server fault.</summary>
    public sealed record ServerError(int StatusCode) : PairResult;

    /// <summary>Connectivity failure.</summary>
    public sealed record NetworkError(NetworkErrorKind Kind) : PairResult;
}
