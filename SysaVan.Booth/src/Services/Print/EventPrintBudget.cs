using SysaVan.Booth.Services.Capture;
using SysaVan.Booth.Services.Storage;

namespace SysaVan.Booth.Services.Print;

/// <summary>Queues prints within an event's print limit, and tells how much of it is used.</summary>
public interface IEventPrintBudget
{
    /// <summary>
    /// Admits what fits under the limit in one transaction. With <paramref name="checkActivity"/>
    /// an item refused for the limit is kept as a failed <c>event_limit</c> row, which the queue
    /// activity and the skipped-files count show.
    /// </summary>
    PrintQueueWrite Queue(string eventId, IReadOnlyList<PrintQueueRequest> requests, bool checkActivity = false);

    EventPrintStanding Standing(string eventId);
}

/// <summary>The limit comes from the event's applied print choices; no limit admits everything.</summary>
public sealed class EventPrintBudget : IEventPrintBudget
{
    private readonly IPrintQueueRepository _printQueue;
    private readonly ICaptureEventPrinting _printing;
    private readonly TimeProvider _time;

    public EventPrintBudget(IPrintQueueRepository printQueue, ICaptureEventPrinting printing, TimeProvider time)
    {
        _printQueue = printQueue;
        _printing = printing;
        _time = time;
    }

    public PrintQueueWrite Queue(string eventId, IReadOnlyList<PrintQueueRequest> requests, bool checkActivity = false) =>
        _printQueue.EnqueueWithinLimit(eventId, requests, LimitOf(eventId), checkActivity, _time.GetUtcNow());

    public EventPrintStanding Standing(string eventId) =>
        new(_printQueue.SumCountedCopies(eventId), LimitOf(eventId), _printQueue.CountLimitSkips(eventId));

    private int? LimitOf(string eventId) => _printing.GetApplied(eventId)?.Choices.EventLimit;
}

/// <summary>An event's counted prints against its limit, and the files the limit kept from printing.</summary>
public sealed record EventPrintStanding(int Printed, int? Limit, int SkippedFiles)
{
    /// <summary>Prints left under the limit; null without a limit.</summary>
    public int? Left => Limit is { } limit ? Math.Max(0, limit - Printed) : null;

    public bool AtLimit => Left == 0;

    /// <summary>Within the last tenth of the limit (at least the last print).</summary>
    public bool Near => Left is > 0 and var left && left <= Math.Max(1, Limit!.Value / 10);
}
