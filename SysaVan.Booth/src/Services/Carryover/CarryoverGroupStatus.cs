namespace SysaVan.Booth.Services.Carryover;

/// <summary>
/// What one group still owes, and whether its worker is working on it
/// right now.
/// </summary>
public sealed record CarryoverGroupStatus(
    CarryoverGroup Group,
    int Pending,
    int Failed,
    bool IsRunning)
{
    /// <summary>Whether anything here still needs carrying.</summary>
    public bool HasWork => Pending > 0 || Failed > 0;
}
