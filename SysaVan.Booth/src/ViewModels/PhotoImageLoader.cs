using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SysaVan.Booth.ViewModels;

/// <summary>A decoded photo for the viewer, with the size of the file's own picture.</summary>
public sealed record LoadedPhoto(ImageSource Image, int PixelWidth, int PixelHeight);

/// <summary>Decodes a photo for the viewer, off the UI thread.</summary>
public interface IPhotoImageLoader
{
    Task<LoadedPhoto> LoadAsync(string path, int maxLongEdge, double dpiScale, CancellationToken ct);
}

/// <summary>
/// Decodes at most <c>maxLongEdge</c> pixels on the long edge; at a DPI scale other than 1 the image
/// says so, so one image pixel lands on one device pixel at 100%.
/// </summary>
public sealed class PhotoImageLoader : IPhotoImageLoader
{
    public Task<LoadedPhoto> LoadAsync(string path, int maxLongEdge, double dpiScale, CancellationToken ct) => Task.Run(() =>
    {
        // FileShare.Delete keeps a replacement of the file from racing into a decode failure.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        BitmapSource frame = BitmapDecoder.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
        int width = frame.PixelWidth, height = frame.PixelHeight;
        double scale = Math.Min(1.0, (double)maxLongEdge / Math.Max(width, height));
        BitmapSource image = scale < 1.0 ? new TransformedBitmap(frame, new ScaleTransform(scale, scale)) : frame;
        if (dpiScale != 1.0)
        {
            var pixels = new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);
            int stride = pixels.PixelWidth * 4;
            var buffer = new byte[stride * pixels.PixelHeight];
            pixels.CopyPixels(buffer, stride, 0);
            image = BitmapSource.Create(pixels.PixelWidth, pixels.PixelHeight, 96 * dpiScale, 96 * dpiScale,
                PixelFormats.Bgra32, null, buffer, stride);
        }
        image.Freeze();
        return new LoadedPhoto(image, width, height);
    }, ct);
}
