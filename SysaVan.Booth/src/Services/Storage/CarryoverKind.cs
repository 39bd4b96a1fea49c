namespace SysaVan.Booth.Services.Storage;

/// <summary>The queues an event can carry over past its end; see <see cref="CarryoverKindWire"/>.</summary>
public enum CarryoverKind
{
    Upload,
    Share,
    Print,
    Variant,
}
