namespace SysaVan.Booth.Services.Capture;

/// <summary>Where a take stands in session.json (camelCase there).</summary>
public enum CaptureTakeStatus
{
    Pending,
    Kept,
    Rejected,
}
