using System.Collections.Generic;

namespace SysaVan.Booth.Services.Compositing;

/// <summary>Outcome of rendering a design print: its pixel size plus any problems met.</summary>
public sealed record DesignPrintResult(int Width, int Height, IReadOnlyList<string> Problems);

/// <summary>
/// Paths of the pre-composited overlay art for the two orientations,
/// with optional 16:9 and 9:16 variants.
/// </summary>
public sealed record FlattenedOverlay(
    string Landscape,
    string Portrait,
    string? Video16x9 = null,
    string? Video9x16 = null);
