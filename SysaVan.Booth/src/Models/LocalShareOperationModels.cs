/*
 * Records that fix the JSON shape of local share requests and replies for SMS, email, print and
 * QR. Each property is bound by JsonPropertyName to a camelCase key, so renaming a C# property
 * leaves the wire format unchanged.
 */
using System.Text.Json.Serialization;

namespace SysaVan.Booth.Models;

/// <summary>
/// Phone, ConsentGiven and ConsentText are nullable, so a body that omits them deserializes to null
/// rather than failing, and a bool? keeps absent consent distinct from an explicit false.
/// </summary>
public sealed record LocalShareSmsRequest(
    [property: JsonPropertyName("localMediaKeys")] IReadOnlyList<string> LocalMediaKeys,
    [property: JsonPropertyName("phone")] string? Phone,
    [property: JsonPropertyName("consentGiven")] bool? ConsentGiven,
    [property: JsonPropertyName("consentText")] string? ConsentText);

public sealed record LocalShareEmailRequest(
    [property: JsonPropertyName("localMediaKeys")] IReadOnlyList<string> LocalMediaKeys,
    [property: JsonPropertyName("email")] string? Email,
    [property: JsonPropertyName("consentGiven")] bool? ConsentGiven,
    [property: JsonPropertyName("consentText")] string? ConsentText);

public sealed record LocalShareEnqueueResponse(
    [property: JsonPropertyName("queued")] bool Queued,
    [property: JsonPropertyName("shareQueueRowId")] long ShareQueueRowId);

public sealed record LocalSharePrintRequest(
    [property: JsonPropertyName("localMediaKeys")] IReadOnlyList<string> LocalMediaKeys,
    [property: JsonPropertyName("copies")] int Copies);

/// <summary>
/// JobIds is a list, so one print request can report several job identifiers.
/// </summary>
public sealed record LocalPrintEnqueueResponse(
    [property: JsonPropertyName("queued")] bool Queued,
    [property: JsonPropertyName("jobIds")] IReadOnlyList<long> JobIds);

public sealed record LocalShareQrRequest(
    [property: JsonPropertyName("localMediaKeys")] IReadOnlyList<string> LocalMediaKeys);

public sealed record LocalShareQrResponse(
    [property: JsonPropertyName("shortCode")] string ShortCode,
    [property: JsonPropertyName("url")] string Url);

public sealed record LocalShareQrPendingResponse(
    [property: JsonPropertyName("error")] string? Error,
    [property: JsonPropertyName("readyCount")] int ReadyCount,
    [property: JsonPropertyName("totalCount")] int TotalCount);
