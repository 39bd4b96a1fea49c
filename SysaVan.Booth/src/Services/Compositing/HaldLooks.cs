using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace SysaVan.Booth.Services.Compositing;

/// <summary>
/// A look's colour part as a HALD colour lookup square, which ffmpeg's <c>haldclut</c> applies to
/// every frame of a clip. Glam smoothing is no colour and has no square.
/// </summary>
internal static class HaldLooks
{
    /// <summary>The colour look a clip takes for <paramref name="look"/>, or null when it changes no colour.</summary>
    public static CaptureLook? ColourOf(CaptureLook look) => look switch
    {
        CaptureLook.BlackAndWhite or CaptureLook.BlackAndWhiteGlam => CaptureLook.BlackAndWhite,
        CaptureLook.Sepia => CaptureLook.Sepia,
        CaptureLook.Vivid => CaptureLook.Vivid,
        _ => null,
    };

    /// <summary>
    /// The identity square of level <see cref="VideoClipPlan.HaldLevel"/> (level³ pixels a side,
    /// a level² cube) with the look applied to it.
    /// </summary>
    public static Image<Rgba32> Of(CaptureLook look)
    {
        const int level = VideoClipPlan.HaldLevel;
        const int cube = level * level;
        const int side = cube * level;
        var square = new Image<Rgba32>(side, side);
        for (var y = 0; y < side; y++)
        {
            for (var x = 0; x < side; x++)
            {
                // Red runs fastest, then green, then blue.
                var index = y * side + x;
                square[x, y] = new Rgba32(
                    Step(index % cube), Step(index / cube % cube), Step(index / (cube * cube)), byte.MaxValue);
            }
        }

        CaptureLooks.Apply(square, look);
        return square;

        static byte Step(int i) => (byte)Math.Round(i * 255.0 / (cube - 1));
    }
}
