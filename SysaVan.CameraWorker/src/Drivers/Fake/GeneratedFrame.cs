using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace SysaVan.CameraWorker.Drivers.Fake;

/// <summary>
/// The frame the fake camera draws when its folder has no JPEG: a colour that turns with the frame
/// number and a bar that sweeps across, so consecutive frames visibly differ.
/// </summary>
internal static class GeneratedFrame
{
    private const int Quality = 80;

    public static byte[] Render(int width, int height, long number)
    {
        using var image = new Image<Rgb24>(width, height);
        var hue = (float)(number * 7 % 360);
        var background = Hue(hue);
        var barWidth = Math.Max(1, width / 20);
        var barLeft = (int)(number * barWidth % Math.Max(1, width - barWidth));
        image.ProcessPixelRows(rows =>
        {
            for (var y = 0; y < rows.Height; y++)
            {
                var row = rows.GetRowSpan(y);
                for (var x = 0; x < row.Length; x++)
                {
                    row[x] = x >= barLeft && x < barLeft + barWidth ? new Rgb24(255, 255, 255) : background;
                }
            }
        });

        using var jpeg = new MemoryStream();
        image.SaveAsJpeg(jpeg, new SixLabors.ImageSharp.Formats.Jpeg.JpegEncoder { Quality = Quality });
        return jpeg.ToArray();
    }

    /// <summary>A mid-bright colour of the given hue, in degrees.</summary>
    private static Rgb24 Hue(float degrees)
    {
        var sector = degrees / 60f;
        var rising = (byte)(200 * (sector - MathF.Floor(sector)));
        var falling = (byte)(200 - rising);
        return (int)sector switch
        {
            0 => new Rgb24(200, rising, 0),
            1 => new Rgb24(falling, 200, 0),
            2 => new Rgb24(0, 200, rising),
            3 => new Rgb24(0, falling, 200),
            4 => new Rgb24(rising, 0, 200),
            _ => new Rgb24(200, 0, falling),
        };
    }
}
