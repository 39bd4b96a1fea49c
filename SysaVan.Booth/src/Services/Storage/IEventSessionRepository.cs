/*
 * The contract for the event_session table. It covers starting and stopping sessions and reading
 * the active one, and per-event print configuration, watch folder and auto-print settings. It also
 * covers carryover choices by kind, past and stopped event lists filtered by company, and print
 * counts awaiting report. Every time-stamped write takes now from the caller.
 */
namespace SysaVan.Booth.Services.Storage;

/// <summary>The <c>event_session</c> table; see <see cref="EventSessionRepository"/>.</summary>
public interface IEventSessionRepository
{
    /// <summary>
    /// Returns a bool. printConfigIds and companyId are optional and default to null.
    /// </summary>
    bool Start(string eventId, string watchFolder, string runSessionId, DateTimeOffset now, string? printConfigIds = null, string? companyId = null);
    void MarkStopped(DateTimeOffset now);
    EventSessionRow? GetActive();
    string? GetPrintConfigIds(string eventId);
    string? GetWatchFolder(string eventId);
    void SetPrintConfigIds(string eventId, string printConfigIds);
    void AttachRunSessionId(string runSessionId);
    void RemoveCarryoverKind(string eventId, CarryoverKind kind);
    IReadOnlyList<string> ListCarryoverEvents(CarryoverKind kind, string? companyId);
    void SetCarryoverContinue(string eventId, IReadOnlyCollection<CarryoverKind> kinds);
    void DismissCarryover(string eventId);
    string? GetCarryoverState(string eventId);
    IReadOnlyList<CarryoverKind> GetCarryoverKinds(string eventId);
    IReadOnlyList<EventSessionRow> ListPastEvents(int max, string? companyId);
    IReadOnlyList<string> ListStoppedEvents(int max, string? companyId);
    EventAutoPrint? GetAutoPrint(string eventId);
    bool SetAutoPrint(string eventId, string? autoPrint, string? autoPrintSynced);
    void MarkPrintsReported(string eventId, int printed);
    IReadOnlyList<EventPrintCount> ListPrintCountsToReport(int max, string? companyId);
}
