namespace SysaVan.Booth.Services.Imaging;

/// <summary>
/// Where a watermark sits: its centre, its rotation angle in degrees, its scale
/// and the length of its word.
/// </summary>
public readonly record struct MarkPlacement(double CenterX, double CenterY, double AngleDeg, double Scale, double WordLength);

/// <summary>
/// A stamped copy on disk, and the Content-Type to serve it with.
/// </summary>
public sealed record StampedFile(string Path, string ContentType);
