namespace SysaVan.Booth.Services.Carryover;

/// <summary>What past events still owe, and the operator's say over it (CarryoverCoordinator).</summary>
public interface ICarryoverCoordinator
{
    /// <summary>An ended event's photos and messages go on draining after it.</summary>
    void ContinueMedia(string eventId, bool interrupted);

    /// <summary>A past event's queued prints go on printing after it.</summary>
    void ResumePrints(string eventId);

    IReadOnlyList<CarryoverEventStatus> GetCarryoverBoard();
    IReadOnlyList<PendingItem> GetItems(string eventId, CarryoverGroup group);
    void StartGroup(string eventId, CarryoverGroup group);
    void SkipGroup(string eventId, CarryoverGroup group);
}
