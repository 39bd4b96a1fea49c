/*
 * The contract for the print_queue table, covering a print job's life per event. A job is
 * enqueued, optionally counted against a limit, then claimed when due and marked spooled, done or
 * failed. Rearm methods handle retries, and sweeps handle rows interrupted mid-run. The counting
 * and listing methods feed status and limit checks, and every write takes now from the caller.
 */
namespace SysaVan.Booth.Services.Storage;

/// <summary>The <c>print_queue</c> table; see <see cref="PrintQueueRepository"/>.</summary>
public interface IPrintQueueRepository
{
    int CountActive(string eventId);
    long Enqueue(string eventId, string localMediaKey, int copies, string requestedClass, DateTimeOffset now, bool autoQueued = false);
    /// <summary>
    /// Takes at most max rows that are due by now. The optional classes collection narrows which
    /// requested classes are claimed.
    /// </summary>
    IReadOnlyList<PrintQueueRow> ClaimDue(string eventId, int max, DateTimeOffset now, IReadOnlyCollection<string>? classes = null);
    void MarkSpooled(long id, long printerConfigId, DateTimeOffset now);
    void MarkDone(long id, DateTimeOffset now);
    void MarkFailed(long id, string reason, DateTimeOffset now);
    /// <summary>
    /// RearmForRetry takes the new attempt count, while RearmWithoutPenalty takes none and its
    /// reason may be null.
    /// </summary>
    void RearmForRetry(long id, int attempts, DateTimeOffset nextAttemptAt, string reason, DateTimeOffset now);
    void RearmWithoutPenalty(long id, DateTimeOffset nextAttemptAt, string? reason, DateTimeOffset now);
    int SweepInterruptedToQueued(string eventId, IReadOnlyCollection<long> excludeIds, DateTimeOffset now);
    int CancelQueued(string eventId, DateTimeOffset now);
    int CancelQueuedForKeys(string eventId, IReadOnlyCollection<string> localMediaKeys, DateTimeOffset now);
    int CountCancellable(string eventId);
    int ClearUnresolved(string eventId, DateTimeOffset now);
    int CountFailed(string eventId);
    int CountRetryableFailed(string eventId);
    int RearmAllFailed(string eventId, DateTimeOffset now);
    IReadOnlyList<PrintQueueRow> ListSpooled(string eventId);
    int CountDoneCopiesSince(string eventId, DateTimeOffset since);
    IReadOnlyDictionary<string, int> CountDoneCopiesByKey(string eventId);
    IReadOnlyList<PrintQueueRow> ListActive(string eventId);
    IReadOnlyList<PrintQueueRow> ListRecentDoneOrFailed(string eventId, int limit);
    PrintQueueRow? GetById(long id);
    int SumCountedCopies(string eventId);
    int CountLimitSkips(string eventId);
    /// <summary>
    /// Takes several requests at once and a nullable limit, and returns a PrintQueueWrite.
    /// </summary>
    PrintQueueWrite EnqueueWithinLimit(string eventId, IReadOnlyList<PrintQueueRequest> rows, int? limit, bool recordSkip, DateTimeOffset now);
}
