using System.Text.Json.Serialization;

namespace SysaVan.Booth.Models;

/// <summary>
/// Response DTO from booth media presign endpoint
/// </summary>
public sealed class PresignMediaResponse
{
    /// <summary>
    /// Pre-signed URL for S3 upload (valid for a short window; see expiresAt).
    /// </summary>
    [JsonPropertyName("uploadUrl")]
    public string UploadUrl { get; init; }

    /// <summary>
    /// S3 key where file will be stored.
    /// </summary>
    [JsonPropertyName("s3Key")]
    public string S3Key { get; init; } = string.Empty;

    /// <summary>
    /// HTTP method for the upload request (e.g., "PUT")
    /// </summary>
    [JsonPropertyName("method")]
    public string Method { get; init; } = "PUT";

    /// <summary>
    /// Required headers to include in the upload request
    /// </summary>
    [JsonPropertyName("headers")]
    public Dictionary<string, string> Headers { get; init; } = new();

    /// <summary>
    /// ISO 8601 timestamp when the presigned URL expires
    /// </summary>
    [JsonPropertyName("expiresAt")]
    public DateTimeOffset? ExpiresAt { get; init; }

    /// <summary>
    /// True when the media file already exists and was already confirmed.
    /// </summary>
    [JsonPropertyName("alreadyUploaded")]
    public bool? AlreadyUploaded { get; init; }

    /// <summary>
    /// Internal Media row ID.
    /// </summary>
    [JsonPropertyName("cloudMediaId")]
    public string? CloudMediaId { get; init; }

    /// <summary>
    /// True when this media was sent to the AI renderer. Null/absent when not reported.
    /// </summary>
    [JsonPropertyName("sentToAi")]
    public bool? SentToAi { get; init; }
}

/// <summary>
/// Response DTO from booth media confirm endpoint
/// </summary>
public sealed class ConfirmMediaResponse
{
    /// <summary>
    /// Uploaded file size in bytes
    /// </summary>
    [JsonPropertyName("fileSize")]
    public long FileSize { get; init; }

    /// <summary>
    /// Upload confirmation timestamp (ISO 8601)
    /// </summary>
    [JsonPropertyName("uploadedAt")]
    public DateTimeOffset UploadedAt { get; init; }

    /// <summary>
    /// True when the media was already confirmed (idempotent duplicate call).
    /// </summary>
    [JsonPropertyName("alreadyConfirmed")]
    public bool AlreadyConfirmed { get; init; }

    /// <summary>
    /// True when the media was sent to the AI renderer. Null/absent when not reported.
    /// </summary>
    [JsonPropertyName("sentToAi")]
    public bool? SentToAi { get; init; }

    /// <summary>
    /// Internal Media row ID
    /// </summary>
    [JsonPropertyName("cloudMediaId")]
    public string CloudMediaId { get; init; } = string.Empty;

    /// <summary>
    /// Current upload status (e.g., "uploaded")
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; init; } = string.Empty;

    /// <summary>
    /// Content type (MIME type) of the uploaded file
    /// </summary>
    [JsonPropertyName("contentType")]
    public string ContentType { get; init; } = string.Empty;
}

/// <summary>
/// Structured details for a storage-quota-exceeded response.
/// </summary>
public sealed class StorageQuotaExceededDetails
{
    /// <summary>
    /// All byte counts are long because a storage limit can exceed the range of int.
    /// </summary>
    [JsonPropertyName("storageUsedBytes")]
    public long StorageUsedBytes { get; init; }

    [JsonPropertyName("storageLimitBytes")]
    public long StorageLimitBytes { get; init; }

    /// <summary>
    /// This is the size the client declared for the upload, not a measured size; used plus claimed
    /// is compared against the limit.
    /// </summary>
    [JsonPropertyName("claimedFileSize")]
    public long ClaimedFileSize { get; init; }

    /// <summary>
    /// Defaults to an empty string when the reply omits the plan, so display code never receives
    /// null.
    /// </summary>
    [JsonPropertyName("planType")]
    public string PlanType { get; init; } = string.Empty;
}
