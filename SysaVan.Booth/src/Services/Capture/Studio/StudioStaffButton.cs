/*
 * Holds the staff button's optional box per orientation plus opacity and asset; For picks Portrait
 * only for exactly "portrait".
 */
using System;

namespace SysaVan.Booth.Services.Capture.Studio;

public sealed record StudioStaffButton(StudioBox? Landscape, StudioBox? Portrait, double Opacity, string? AssetId)
{
    public const double DefaultOpacity = 0;

    public StudioBox? For(string orientation) => string.Equals(orientation, "portrait", StringComparison.Ordinal) ? Portrait : Landscape;
}
