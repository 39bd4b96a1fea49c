using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace SysaVan.Booth.Services.Compositing;

/// <summary>
/// Glam's skin smoothing: an edge-preserving blur. Each pixel moves toward its blurred
/// neighbourhood (<see cref="CaptureLooks.GlamRadius"/>) only where the two differ by less than
/// <see cref="CaptureLooks.GlamEdge"/>, so skin softens while eyes, hair and outlines stay sharp.
/// </summary>
public static class GlamFilter
{
    /// <summary>Smooths in place; <paramref name="strength"/> 0-100 is how far toward the blur a pixel goes.</summary>
    public static void Smooth(Image<Rgba32> image, int strength)
    {
        ArgumentNullException.ThrowIfNull(image);
        var amount = Math.Clamp(strength, 0, 100) / 100f;
        if (amount == 0)
        {
            return;
        }

        using var blurred = image.Clone(c => c.GaussianBlur(CaptureLooks.GlamRadius / 2f));
        for (var y = 0; y < image.Height; y++)
        {
            for (var x = 0; x < image.Width; x++)
            {
                var sharp = image[x, y].ToVector4();
                var soft = blurred[x, y].ToVector4();
                var difference = Math.Max(Math.Abs(sharp.X - soft.X), Math.Max(Math.Abs(sharp.Y - soft.Y), Math.Abs(sharp.Z - soft.Z)));
                if (difference >= CaptureLooks.GlamEdge)
                {
                    continue;
                }

                // The nearer the edge threshold, the less the pixel moves, so no hard seam shows.
                var weight = amount * (1 - difference / CaptureLooks.GlamEdge);
                var pixel = default(Rgba32);
                pixel.FromVector4(System.Numerics.Vector4.Lerp(sharp, soft, weight) with { W = sharp.W });
                image[x, y] = pixel;
            }
        }
    }
}
