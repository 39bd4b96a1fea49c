/*
 * The contract for the upload_queue table, with one row per captured file and event. Rows are
 * added through the TryEnqueue methods and claimed when ready. They are then marked succeeded or
 * failed, or rearmed, with sweeps for interrupted rows and clearing for removed keys. The
 * remaining members look rows up by key or path, count them, page them within a watch folder, and
 * list succeeded or exportable files.
 */
namespace SysaVan.Booth.Services.Storage;

/// <summary>The <c>upload_queue</c> table; see <see cref="UploadQueueRepository"/>.</summary>
public interface IUploadQueueRepository
{
    /// <summary>False when the event already holds the key.</summary>
    bool TryEnqueue(string eventId, string localMediaKey, string filePath, long fileSizeBytes, string contentType,
        int width, int height, string? blurhash, string? captureKind, DateTimeOffset now,
        string? aiStyle = null, string? aiVideo = null, string? aiConsent = null);
    /// <summary>Queues a guest's edit of <paramref name="parentLocalMediaKey"/>; false when the key is already queued.</summary>
    bool TryEnqueueEdit(string eventId, string localMediaKey, string filePath, long fileSizeBytes,
        int width, int height, string parentLocalMediaKey, DateTimeOffset now);
    /// <summary>
    /// These lookups return nullable results, keyed by event plus either file path or local media
    /// key.
    /// </summary>
    long? TryGetEnqueuedSize(string eventId, string filePath);
    UploadQueueRow? TryGetByEventAndKey(string eventId, string localMediaKey);
    UploadQueueRow? TryGetByEventAndPath(string eventId, string filePath);

    IReadOnlyList<UploadQueueRow> ClaimReadyRows(string eventId, int max, DateTimeOffset now);
    /// <summary>
    /// Takes the cloud media id for the row and a nullable sentToAi flag.
    /// </summary>
    void MarkSucceeded(long id, string cloudMediaId, DateTimeOffset now, bool? sentToAi);
    void MarkFailed(long id, string reason, DateTimeOffset now);
    void RearmForRetry(long id, int attempts, DateTimeOffset nextAttemptAt, string reason, DateTimeOffset now);
    void RearmWithoutPenalty(long id, DateTimeOffset nextAttemptAt, string? reason, DateTimeOffset now);
    int SweepInterruptedToQueued(string eventId, IReadOnlyCollection<long> excludeIds, DateTimeOffset now);
    bool RearmFailedRow(long rowId, DateTimeOffset now);
    int RearmAllFailed(string eventId, DateTimeOffset now);
    int ClearRemoved(string eventId, IReadOnlyCollection<string> localMediaKeys, DateTimeOffset now);

    int CountActive(string eventId);
    int CountFailed(string eventId);
    int CountRetryableFailed(string eventId);
    /// <summary>
    /// Key-level queries: unresolvable status, last success time, and the cloud and upload-URL
    /// media ids. The upload-URL media id can also be set.
    /// </summary>
    bool IsKeyPermanentlyUnresolvable(string eventId, string localMediaKey);
    DateTimeOffset? GetLastSucceededAt(string eventId);
    string? FindCloudMediaIdForKey(string eventId, string localMediaKey);
    string? FindUploadUrlMediaId(string eventId, string localMediaKey);
    void SetUploadUrlMediaId(string eventId, string localMediaKey, string mediaId);

    /// <summary>
    /// The count and page methods come in pairs, with and without a CaptureKindFilter. skip and
    /// take page the listing.
    /// </summary>
    int CountByEventScopedToWatchFolder(string eventId, string watchFolder);
    IReadOnlyList<UploadQueueRow> ListByEventPagedScopedToWatchFolder(string eventId, string watchFolder, int skip, int take);
    int CountByEventScopedToWatchFolder(string eventId, string watchFolder, Capture.CaptureKindFilter filter);
    IReadOnlyList<UploadQueueRow> ListByEventPagedScopedToWatchFolder(string eventId, string watchFolder, int skip, int take,
        Capture.CaptureKindFilter filter);
    /// <summary>
    /// Image listings scoped to a watch folder, succeeded image rows (optionally filtered by
    /// capture kind), and export rows.
    /// </summary>
    IReadOnlyList<UploadQueueRow> ListUnprintedImagesInWatchFolder(string eventId, string watchFolder);
    IReadOnlyList<CaptureFileSessionMode> ListCaptureSessionModesInWatchFolder(string eventId, string watchFolder);
    IReadOnlyList<SucceededImageUpload> ListSucceededImageRows(string eventId);
    IReadOnlyList<SucceededImageUpload> ListSucceededImageRows(string eventId, Capture.CaptureKindFilter filter);
    IReadOnlyList<ExportableFile> ListForExport(string eventId);
}
