using System.Windows.Media.Imaging;

namespace SysaVan.Booth.Services;

/// <summary>Draws a QR code as PNG bytes or as a frozen bitmap; null for empty content.</summary>
public interface IQrCodeRenderer
{
    byte[]? RenderPng(string content, int moduleScale = 4);
    BitmapImage? Render(string content, int moduleScale = 4);
}
