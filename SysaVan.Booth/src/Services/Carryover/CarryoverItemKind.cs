namespace SysaVan.Booth.Services.Carryover;

/// <summary>Which queue a <see cref="PendingItem"/> row comes from.</summary>
public enum CarryoverItemKind
{
    Upload,
    Share,
    Print,
}
