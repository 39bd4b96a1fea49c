using SixLabors.ImageSharp;

namespace SysaVan.Booth.Services.Compositing;

/// <summary>A photo slot, pinned by path.</summary>
public sealed record PictureLayer(
    RectangleF Box,
    string Path,
    double Rotation = 0,
    double Opacity = 1) : PrintLayer(Box, Rotation, Opacity);
