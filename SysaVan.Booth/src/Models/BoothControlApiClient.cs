/*
 * Data shapes for the booth's control API: the possible outcomes of a speed-test presign exchange,
 * and JSON-mapped media variant records delivered in cursor-bearing pages. Callers pattern-match
 * on the nested sealed result records, each carrying only the data its case needs.
 */
using System;
using System.Collections.Generic;

namespace SysaVan.Booth.Models;

/// <summary>Discriminated result of the speed-test-presign exchange.</summary>
public abstract record SpeedTestPresignResult
{
    public sealed record Ok(SpeedTestPresignResponse Response) : SpeedTestPresignResult;
    /// <summary>
    /// Both this case and ServerError keep the numeric status, so one case can stand for several
    /// codes.
    /// </summary>
    public sealed record ValidationError(int StatusCode, string Message) : SpeedTestPresignResult;
    public sealed record Unauthorized() : SpeedTestPresignResult;
    public sealed record SubscriptionRequired() : SpeedTestPresignResult;
    public sealed record Forbidden(string Message) : SpeedTestPresignResult;
    public sealed record EventNotFound(string Message) : SpeedTestPresignResult;
    public sealed record ServerError(int StatusCode, string Message) : SpeedTestPresignResult;
    /// <summary>
    /// Carries only a NetworkErrorKind, with no status code or message, unlike the HTTP-derived
    /// cases.
    /// </summary>
    public sealed record NetworkError(NetworkErrorKind Kind) : SpeedTestPresignResult;
}

public sealed record MediaVariantDto
{
    [System.Text.Json.Serialization.JsonPropertyName("mediaId")]
    public string MediaId { get; init; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("parentMediaId")]
    public string? ParentMediaId { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("variantType")]
    public string VariantType { get; init; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("signedUrl")]
    public string? SignedUrl { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("printSourceUrl")]
    public string? PrintSourceUrl { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("localMediaKey")]
    public string? LocalMediaKey { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("fileName")]
    public string? FileName { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("contentType")]
    public string? ContentType { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("width")]
    public int? Width { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("height")]
    public int? Height { get; init; }
}

public sealed record MediaVariantsPage
{
    [System.Text.Json.Serialization.JsonPropertyName("variants")]
    public IReadOnlyList<MediaVariantDto> Variants { get; init; } = Array.Empty<MediaVariantDto>();

    [System.Text.Json.Serialization.JsonPropertyName("nextCursor")]
    public string? NextCursor { get; init; }
}
