using SixLabors.ImageSharp;

namespace SysaVan.Booth.Services.Compositing;

// ─── Print compositing layer kinds ───
//
// A print is a list of layers, each carrying a destination rectangle,
// a rotation, and an opacity.

/// <summary>The capture window itself, filled with the given shot.</summary>
public sealed record WindowLayer(
    RectangleF Box,
    int Shot,
    double Rotation = 0,
    double Opacity = 1) : PrintLayer(Box, Rotation, Opacity);
