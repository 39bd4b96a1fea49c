namespace SysaVan.Booth.Services.Storage;

/// <summary>
/// Lifecycle of an <c>upload_queue</c> row; stored as the lower-case names the table's CHECK lists.
/// </summary>
public enum UploadQueueStatus
{
    Queued,
    Uploading,
    Succeeded,
    Failed,
}

/// <summary>The <see cref="UploadQueueStatus"/> ↔ <c>upload_queue.status</c> text mapping.</summary>
internal static class UploadQueueStatusWire
{
    public static string ToWire(this UploadQueueStatus s) => s switch
    {
        UploadQueueStatus.Queued => "queued",
        UploadQueueStatus.Uploading => "uploading",
        UploadQueueStatus.Succeeded => "succeeded",
        UploadQueueStatus.Failed => "failed",
        _ => throw new ArgumentOutOfRangeException(nameof(s), s, "Unknown UploadQueueStatus"),
    };

    public static UploadQueueStatus FromWire(string wire) => wire switch
    {
        "queued" => UploadQueueStatus.Queued,
        "uploading" => UploadQueueStatus.Uploading,
        "succeeded" => UploadQueueStatus.Succeeded,
        "failed" => UploadQueueStatus.Failed,
        _ => throw new InvalidOperationException($"Unknown upload_queue.status wire value '{wire}'"),
    };
}
