using System.Text.Json.Serialization;

namespace SysaVan.Booth.Models;

/// <summary>
/// Per-media-item failure reason for a transform (render) that did not
/// complete.
/// </summary>
public sealed record MediaTransformFailureDto
{
    /// <summary>
    /// Defaults to an empty string rather than null, so a missing field in the reply reads as empty
    /// text.
    /// </summary>
    [JsonPropertyName("sourceMediaId")]
    public string SourceMediaId { get; init; } = string.Empty;

    [JsonPropertyName("reason")]
    public string Reason { get; init; } = string.Empty;

    /// <summary>
    /// Kept as the raw string from the reply; it is not parsed into a timestamp here, so callers
    /// must parse it themselves.
    /// </summary>
    [JsonPropertyName("failedAt")]
    public string FailedAt { get; init; } = string.Empty;
}

/// <summary>
/// Response envelope listing transform failures.
/// </summary>
public sealed record MediaTransformFailuresResponse
{
    /// <summary>
    /// An absent "failures" field leaves an empty list, so callers can iterate without a null
    /// check.
    /// </summary>
    [JsonPropertyName("failures")]
    public IReadOnlyList<MediaTransformFailureDto> Failures { get; init; } = Array.Empty<MediaTransformFailureDto>();
}
