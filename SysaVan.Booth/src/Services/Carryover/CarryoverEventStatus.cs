namespace SysaVan.Booth.Services.Carryover;

/// <summary>Everything the carryover still owes for one event, group by group.</summary>
public sealed record CarryoverEventStatus(
    string EventId,
    IReadOnlyList<CarryoverGroupStatus> Groups)
{
    /// <summary>Whether any group still has anything to carry.</summary>
    public bool HasWork => Groups.Any(g => g.HasWork);
}
