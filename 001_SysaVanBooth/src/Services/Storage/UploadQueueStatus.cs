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
