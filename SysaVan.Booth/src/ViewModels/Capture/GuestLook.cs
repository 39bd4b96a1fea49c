using System.Windows.Media;
using System.Windows.Media.Imaging;

using SysaVan.Booth.Services.Compositing;

namespace SysaVan.Booth.ViewModels.Capture;

internal static class GuestLook
{
    /// <summary>A byte channel's scale to 0..1.</summary>
    private const float Scale = 1 / 255f;

    /// <summary>
    /// Puts the look's colour filters, the same <see cref="CaptureLooks.ColourFilters" /> the print
    /// is developed with, one after another over Bgr32 pixels in place, without allocating.  A look
    /// with no filters leaves the pixels as they are.
    /// </summary>
    public static void Apply(Span<byte> pixels, CaptureLook look)
    {
        var filters = CaptureLooks.ColourFilters(look);
        // Filters are applied in order, each to the previous one's output, clamped to bytes
        // between them.
        for (var s = 0; s < filters.Length; s++)
        {
            var f = filters[s];
            for (var i = 0; i + 4 <= pixels.Length; i += 4) // Bgra
            {
                // Bgr32 stores blue, green, red and an unused byte; the fourth byte is never
                // touched.
                var r = pixels[i + 2] * Scale;
                var g = pixels[i + 1] * Scale;
                var b = pixels[i] * Scale;
                // A 5×4 colour matrix applied to a row vector: M41 and M51 both add as constant
                // offsets here.
                pixels[i + 2] = ToByte(r * f.M11 + g * f.M21 + b * f.M31 + f.M41 + f.M51);
                pixels[i + 1] = ToByte(r * f.M12 + g * f.M22 + b * f.M32 + f.M42 + f.M52);
                pixels[i] = ToByte(r * f.M13 + g * f.M23 + b * f.M33 + f.M43 + f.M53);
            }
        }
    }

    /// <summary>
    /// <paramref name="photo" /> in the look's colours, as a new frozen Bgr32 copy; a look with no
    /// filters hands the photo back as it is.
    /// </summary>
    public static BitmapSource Of(BitmapSource photo, CaptureLook look)
    {
        if (CaptureLooks.ColourFilters(look).IsEmpty)
        {
            // The same frozen photo is returned, not a copy: callers must not expect a new bitmap.
            return photo;
        }
        BitmapSource bgr = photo.Format == PixelFormats.Bgr32 ? photo : new FormatConvertedBitmap(photo, PixelFormats.Bgr32, null, 0);
        var stride = bgr.PixelWidth * 4;
        var pixels = new byte[stride * bgr.PixelHeight];
        bgr.CopyPixels(pixels, stride, 0);
        Apply(pixels, look);
        BitmapSource filtered = BitmapSource.Create(bgr.PixelWidth, bgr.PixelHeight, photo.DpiX, photo.DpiY, PixelFormats.Bgr32, null, pixels, stride);
        filtered.Freeze();
        return filtered;
    }

    /// <summary>
    /// Adding 0.5 rounds to nearest: 0.5 × 255 = 127.5 gives 128. Clamping first keeps the cast
    /// from wrapping.
    /// </summary>
    private static byte ToByte(float value) => (byte)Math.Clamp(value * 255 + 0.5f, 0, 255);
}
