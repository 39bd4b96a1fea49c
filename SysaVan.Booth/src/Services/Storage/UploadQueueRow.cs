namespace SysaVan.Booth.Services.Storage;

/// <summary>One <c>upload_queue</c> row.</summary>
/// <param name="ConfirmedAt">When the cloud confirmed the upload (<c>succeeded_at</c>); null until then.</param>
/// <param name="UploadUrlMediaId">The cloud id handed out early with the upload URL, before the upload finished.</param>
/// <param name="AiConsent">The guest's AI consent record as JSON; null when none was asked.</param>
public sealed record UploadQueueRow(
    long Id,
    string EventId,
    string LocalMediaKey,
    string FilePath,
    long FileSizeBytes,
    string ContentType,
    string? CloudMediaId,
    UploadQueueStatus Status,
    int Attempts,
    DateTimeOffset NextAttemptAt,
    string? LastError,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    int Width,
    int Height,
    string? Blurhash,
    string? ParentLocalMediaKey,
    string? VariantType,
    string? CaptureKind,
    DateTimeOffset? ConfirmedAt,
    string? UploadUrlMediaId,
    bool? SentToAi,
    string? AiStyle,
    string? AiVideo,
    string? AiConsent)
{
    /// <summary>The variant type of a guest's edit of a capture (<see cref="IUploadQueueRepository.TryEnqueueEdit"/>).</summary>
    public const string GuestEditVariant = "guest_edit";

    public bool IsGuestEdit => VariantType == GuestEditVariant;
}

/// <summary>A confirmed image upload, as the transform gauge reads it.</summary>
public sealed record SucceededImageUpload(string CloudMediaId, string FilePath, DateTimeOffset UpdatedAt);
