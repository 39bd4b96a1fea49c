/*
 * Encodes text as a QR code with QRCoder at error-correction level H with a quiet zone. RenderPng
 * returns PNG bytes, and Render wraps those same bytes in a frozen WPF BitmapImage.
 */
using System.IO;
using System.Windows.Media.Imaging;
using QRCoder;

namespace SysaVan.Booth.Services;

/// <summary>QRCoder library wrapper.</summary>
public sealed class QrCoderQrCodeRenderer : IQrCodeRenderer
{
    /// <inheritdoc />
    public byte[]? RenderPng(string content, int pixelsPerModule = 4)
    {
        // Blank content yields null, which Render passes straight through.
        if (string.IsNullOrWhiteSpace(content)) return null;

        using var gen = new QRCodeGenerator();
        using QRCodeData data = gen.CreateQrCode(content, QRCodeGenerator.ECCLevel.H);
        using var qr = new PngByteQRCode(data);
        // A pixelsPerModule of zero or less is clamped to 1.
        return qr.GetGraphic(Math.Max(1, pixelsPerModule), drawQuietZones: true);
    }

    /// <inheritdoc />
    public BitmapImage? Render(string content, int pixelsPerModule = 4)
    {
        byte[]? png = RenderPng(content, pixelsPerModule);
        if (png is null) return null;

        using var ms = new MemoryStream(png);
        var bmp = new BitmapImage();
        bmp.BeginInit();
        // OnLoad decodes the image during EndInit, so the stream can be disposed on return. Freeze
        // then lets the bitmap be used from other threads.
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.StreamSource = ms;
        bmp.EndInit();
        bmp.Freeze();
        return bmp;
    }
}
