namespace SysaVan.Booth.Services.Capture;

/// <summary>Free space left in the watch folder's drive.</summary>
public enum DiskLevel
{
    Ok,
    Low,
    Full,
}
