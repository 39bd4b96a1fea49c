using System.Text.Json.Serialization;

namespace SysaVan.Booth.Models;

/// <summary>
/// Request body for retrying transforms. <c>MediaIds</c> is optional and is
/// left out of the body when null.
/// </summary>
public sealed record MediaTransformRetryRequest
{
    /// <summary>
    /// A Guid is a value type, so an unset id is sent as Guid.Empty rather than left out of the
    /// body.
    /// </summary>
    [JsonPropertyName("regenRequestId")]
    public Guid RegenRequestId { get; init; }

    /// <summary>
    /// Null leaves "mediaIds" out of the body entirely; an empty list is still written as [] and is
    /// a different request.
    /// </summary>
    [JsonPropertyName("mediaIds")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? MediaIds { get; init; }
}

/// <summary>
/// Response envelope for a transform retry.
/// </summary>
public sealed record MediaTransformRetryResponse
{
    /// <summary>
    /// Requested, Enqueued and SkippedNonRecoverable are separate counts from the reply; their
    /// relationship is not checked here.
    /// </summary>
    [JsonPropertyName("requested")]
    public int Requested { get; init; }

    [JsonPropertyName("enqueued")]
    public int Enqueued { get; init; }

    [JsonPropertyName("skippedNonRecoverable")]
    public int SkippedNonRecoverable { get; init; }

    /// <summary>
    /// Non-nullable, so a reply without this field reads as false.
    /// </summary>
    [JsonPropertyName("insufficientCredits")]
    public bool InsufficientCredits { get; init; }
}
