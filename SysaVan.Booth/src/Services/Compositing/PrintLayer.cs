using SixLabors.ImageSharp;

using RectangleF = SixLabors.ImageSharp.RectangleF;

namespace SysaVan.Booth.Services.Compositing;

/// <summary>
/// One piece placed on a free-form print: its frame in the print's own pixels, measured from its
/// top left, its rotation and its opacity.
/// </summary>
public abstract record PrintLayer(RectangleF Box, double Rotation, double Opacity);
