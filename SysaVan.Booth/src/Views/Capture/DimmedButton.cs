using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SysaVan.Booth.Views.Capture;

/// <summary>A button's picture as it shows while not on offer: grey, its transparency kept.</summary>
internal static class DimmedButton
{
    public static BitmapSource Grey(BitmapSource picture)
    {
        ArgumentNullException.ThrowIfNull(picture);
        var bgra = picture.Format == PixelFormats.Bgra32 ? picture : new FormatConvertedBitmap(picture, PixelFormats.Bgra32, null, 0);
        var stride = bgra.PixelWidth * 4;
        var pixels = new byte[stride * bgra.PixelHeight];
        bgra.CopyPixels(pixels, stride, 0);
        for (var i = 0; i < pixels.Length; i += 4)
        {
            // Rec. 601 luma, so the grey keeps the picture's lightness.
            var grey = (byte)((pixels[i] * 29 + pixels[i + 1] * 150 + pixels[i + 2] * 77) >> 8);
            pixels[i] = pixels[i + 1] = pixels[i + 2] = grey;
        }
        var copy = BitmapSource.Create(bgra.PixelWidth, bgra.PixelHeight, bgra.DpiX, bgra.DpiY, PixelFormats.Bgra32, null, pixels, stride);
        copy.Freeze();
        return copy;
    }
}
