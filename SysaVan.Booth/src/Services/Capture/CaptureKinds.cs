namespace SysaVan.Booth.Services.Capture;

/// <summary>The capture kinds the cloud accepts; each output's role is one of them.</summary>
public static class CaptureKinds
{
    public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal)
    {
        "original", "print", "single", "gif", "boomerang", "video", "slowmo",
    };

    public static bool IsValid(string? role) => role is not null && All.Contains(role);
}
