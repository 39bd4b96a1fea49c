using System.Collections.Generic;

namespace SysaVan.Booth.Services.Upload;

/// <summary>
/// What a queue change should be drained on: the event the operator is standing at and, separately,
/// however many older events still have rows. Carried over because items stay filed under the event
/// the photographer opened them in, and so does everything in their sync queues. Without the
/// carry-over, the wake that follows a switch would only ever ask about the new event and the old one
/// would sit until the safety-net timer came round, whose cycle work is per-event anyway
/// <para>
/// The active event comes first in the order <see cref="OrderedEventIds"/> hands back, and a
/// photographer usually has exactly one with queued work, so the common case is a single id and the
/// ordering costs nothing
/// </para></summary>
public sealed record DrainTargets(
    string? Reason,
    string? ActiveEventId,
    IReadOnlyList<string> CarryoverEventIds)
{
    /// <summary>
    /// True when there is nothing to drain—no active event and nothing queued. The engine checks
    /// this before it spawns a worker, and the wake signal dedups on it too, so a burst of empty
    /// signals turns into one queue lookup rather than a thrash of them
    /// </summary>
    public bool IsEmpty => ActiveEventId is null && CarryoverEventIds.Count == 0;

    /// <summary>
    /// The distinct event ids, active first. The engine runs its bookkeeping once per id, and the
    /// active event's cycle opens before any carry-over cycle does
    /// </summary>
    public IEnumerable<string> OrderedEventIds()
    {
        // With no active event only the carry-over ids come out, and when the list is also empty
        // nothing comes out, which is the case IsEmpty reports.
        if (ActiveEventId is not null)
            yield return ActiveEventId;
        // Carry-over ids follow in the order the list holds them. Any ordering or deduplication
        // among them is the caller's.
        foreach (var id in CarryoverEventIds)
            yield return id;
    }

    /// <summary>
    /// True when <paramref name="eventId"/> is not the event the operator is standing at. Done case-
    /// sensitively on purpose: the ids are GUIDs and two differently-cased spellings of one of them
    /// would be disasterous
    /// </summary>
    public bool IsCarryover(string eventId) =>
        !string.Equals(eventId, ActiveEventId, System.StringComparison.Ordinal);
}
