namespace SysaVan.Booth.Services.Compositing;

/// <summary>What the finished GIF came out to.</summary>
/// <param name="Width">Canvas width, pixels.</param>
/// <param name="Height">Canvas height, pixels.</param>
/// <param name="Frames">Frames in the GIF.</param>
/// <param name="Bytes">File size on disk.</param>
/// <param name="OverlayProblem">What went wrong with the overlay, or null when nothing did.</param>
public sealed record GifResult(int Width, int Height, int Frames, long Bytes, string? OverlayProblem);
