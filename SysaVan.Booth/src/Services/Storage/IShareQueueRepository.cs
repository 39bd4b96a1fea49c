/*
 * The contract for the share_queue table, where guest shares wait per event. Rows move from
 * enqueue through claim to sent or failed. They can be parked while waiting for an upload or for
 * AI results, and later moved back to queued. Rearm, sweep, purge and SendNow calls reset or tidy
 * rows, and the counting methods report progress.
 */
namespace SysaVan.Booth.Services.Storage;

/// <summary>The <c>share_queue</c> table; see <see cref="ShareQueueRepository"/>.</summary>
public interface IShareQueueRepository
{
    int CountActive(string eventId);
    bool HasSent(string eventId);
    int CountSent(string eventId);
    /// <summary>
    /// localMediaKeys is a single string, and both AI flags default to false.
    /// </summary>
    long Enqueue(string eventId, ShareQueueType type, string recipient, string localMediaKeys, bool consentGiven, string consentText, DateTimeOffset now, bool aiCall = false, bool aiVideo = false);
    IReadOnlyList<ShareQueueRow> ClaimDue(string eventId, int max, DateTimeOffset now);
    IReadOnlyList<ShareQueueRow> ListWaitingUpload(string eventId, int max);
    void MarkSent(long id, IReadOnlyList<string> cloudLogIds, DateTimeOffset sentAt, DateTimeOffset now);
    void MarkFailed(long id, string reason, DateTimeOffset now);
    void MarkWaitingUpload(long id, string reason, DateTimeOffset now);
    /// <summary>
    /// The two calls that move rows from waiting back to queued, and MarkWaitingAi, return a bool,
    /// unlike the other Mark methods.
    /// </summary>
    bool MarkQueuedFromWaiting(long id, DateTimeOffset now);
    void RearmForRetry(long id, int attempts, DateTimeOffset nextAttemptAt, string reason, DateTimeOffset now);
    void RearmWithoutPenalty(long id, DateTimeOffset nextAttemptAt, string? reason, DateTimeOffset now);
    int SweepInterruptedToQueued(string eventId, IReadOnlyCollection<long> excludeIds, DateTimeOffset now);
    IReadOnlyList<ShareQueueRow> ListActive(string eventId, int max);
    IReadOnlyList<ShareQueueRow> ListFailed(string eventId, int max);
    int CountFailed(string eventId);
    int CountRetryableFailed(string eventId);
    bool RearmFailedRow(long rowId, DateTimeOffset now);
    int RearmAllFailed(string eventId, DateTimeOffset now);
    int ClearUnresolved(string eventId, DateTimeOffset now);
    ShareQueueRow? GetById(long id);
    /// <summary>
    /// Purges take a cutoff on the updated time rather than an event id.
    /// </summary>
    int PurgeSent(DateTimeOffset updatedBefore);
    int PurgeFailed(DateTimeOffset updatedBefore);
    IReadOnlyList<ShareQueueRow> ListWaitingAi(string eventId, int max);
    IReadOnlyList<ShareQueueRow> ListWaitingAiVideo(string eventId, long afterId, int max);
    bool MarkWaitingAi(long id, string reason, DateTimeOffset now);
    bool MarkQueuedFromWaitingAi(long id, DateTimeOffset now);
    int SendNow(string eventId, DateTimeOffset now);
    ShareWaitingAiCount CountUnsentAi(string eventId);
}
