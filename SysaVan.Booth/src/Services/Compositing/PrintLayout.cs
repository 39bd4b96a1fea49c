using SixLabors.ImageSharp;

namespace SysaVan.Booth.Services.Compositing;

/// <summary>
/// One photo window on a print, in pixels of its paper: where it sits, how far it is turned
/// (degrees, about its centre) and which shot (from 1) fills it.
/// </summary>
public sealed record LayoutSlot(double X, double Y, double W, double H, double Rotation, int Shot);

/// <summary>An operator's layout: its template picture and the slots on it.</summary>
public sealed record LayoutTemplate(int Version, string ImagePath, IReadOnlyList<LayoutSlot> Slots);

/// <summary>A paper the booth prints on: its size, its slots, and where a caption or logo goes.</summary>
public sealed record PrintLayout(
    string Id,
    int Width,
    int Height,
    IReadOnlyList<LayoutSlot> Slots,
    string? TemplatePath = null,
    Rectangle? CaptionBand = null)
{
    /// <summary>The logo sits in the caption band; a layout without one takes no logo.</summary>
    public Rectangle? LogoArea => CaptionBand;
}
