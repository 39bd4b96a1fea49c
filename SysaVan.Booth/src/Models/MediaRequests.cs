using System.Text.Json.Serialization;
using SysaVan.Booth.Services.Capture;

namespace SysaVan.Booth.Models;

/// <summary>Body of <c>POST devices/me/media/upload-url</c>, built from an upload_queue row.</summary>
public sealed record PresignMediaRequest
{
    [JsonPropertyName("eventId")] public string EventId { get; init; } = string.Empty;
    [JsonPropertyName("fileName")] public string FileName { get; init; } = string.Empty;
    [JsonPropertyName("contentType")] public string ContentType { get; init; } = string.Empty;
    [JsonPropertyName("fileSize")] public long FileSize { get; init; }
    [JsonPropertyName("localMediaKey")] public string LocalMediaKey { get; init; } = string.Empty;
    [JsonPropertyName("parentLocalMediaKey")] public string? ParentLocalMediaKey { get; init; }
    [JsonPropertyName("variantType")] public string? VariantType { get; init; }
    [JsonPropertyName("captureKind")] public string? CaptureKind { get; init; }
    [JsonPropertyName("aiStyle")] public string? AiStyle { get; init; }
    [JsonPropertyName("aiVideo")] public string? AiVideo { get; init; }
    [JsonPropertyName("aiConsent")] public AiConsentRecord? AiConsent { get; init; }
}

/// <summary>Body of <c>POST devices/me/media/confirm</c>, sent once the S3 PUT succeeded.</summary>
public sealed record ConfirmMediaRequest
{
    [JsonPropertyName("eventId")] public string EventId { get; init; } = string.Empty;
    [JsonPropertyName("localMediaKey")] public string LocalMediaKey { get; init; } = string.Empty;
    [JsonPropertyName("captureKind")] public string? CaptureKind { get; init; }
    [JsonPropertyName("aiStyle")] public string? AiStyle { get; init; }
    [JsonPropertyName("aiVideo")] public string? AiVideo { get; init; }
    [JsonPropertyName("aiConsent")] public AiConsentRecord? AiConsent { get; init; }
}
