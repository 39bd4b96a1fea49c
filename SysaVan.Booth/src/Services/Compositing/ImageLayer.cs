using SixLabors.ImageSharp;

namespace SysaVan.Booth.Services.Compositing;

/// <summary>A named image (logo/background art), pinned by path.</summary>
public sealed record ImageLayer(
    RectangleF Box,
    string Path,
    double Rotation = 0,
    double Opacity = 1) : PrintLayer(Box, Rotation, Opacity);
