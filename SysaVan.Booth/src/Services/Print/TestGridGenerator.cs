/*
 * Draws a printable calibration sheet for a printer configuration and returns it as a new bitmap
 * the caller must dispose. Render turns the paper size and dpi into pixel dimensions, then paints
 * in a fixed order: the grid, the cut seam for strip configurations, the corner triangles and the
 * header text. Later layers draw over earlier ones, so the seam and header stay readable on top of
 * the grid lines. Every helper scales its pens, fonts and spacing from dpi, so the sheet keeps the
 * same physical proportions at any resolution.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;

namespace SysaVan.Booth.Services.Print;

/// <summary>
/// Renders a calibration grid at the configured paper size: quarter-inch lines
/// with labelled inch rulers, corner marks and a header that states the
/// printer's offsets and bleed. Strip configurations also get a dashed "CUT"
/// line at the midline so the operator can see where the page is cut.
/// </summary>
public static class TestGridGenerator
{
    public const int DefaultDpi = 300;

    public static Bitmap Render(PrinterConfig config, int dpi = DefaultDpi)
    {
        // An unknown paper size throws here, before dpi is checked, so a bad size is reported even
        // when dpi is also invalid.
        var (widthInches, heightInches) = config.PaperSize switch
        {
            "4x6" => (4, 6),
            "5x7" => (5, 7),
            "6x8" => (6, 8),
            _ => throw new ArgumentOutOfRangeException(nameof(config), config.PaperSize, "Unknown paper size"),
        };

        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(dpi);

        // Pixels are whole inches times dpi, e.g. "4x6" at 300 dpi gives a 1200 by 1800 bitmap.
        var width = widthInches * dpi;
        var height = heightInches * dpi;
        var bitmap = new Bitmap(width, height);
        using var g = Graphics.FromImage(bitmap);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        g.Clear(Color.White);

        DrawGrid(g, width, height, dpi);
        if (config.IsStripConfig)
            DrawCutSeam(g, width, height, dpi);
        DrawEdgeArrows(g, width, height, dpi);
        DrawHeader(g, config, width, dpi);
        return bitmap;
    }

    private static void DrawGrid(Graphics g, int width, int height, int dpi)
    {
        using var light = new Pen(Color.FromArgb(200, 200, 200), 1f);
        // The inch pen grows with resolution but never drops below 2 px; at 300 dpi it is exactly
        // 2.
        using var dark = new Pen(Color.FromArgb(40, 40, 40), Math.Max(2f, dpi / 150f));
        using var font = new Font("Segoe UI", dpi / 10f, FontStyle.Bold, GraphicsUnit.Pixel);
        using var inkBrush = new SolidBrush(Color.FromArgb(40, 40, 40));

        var inch = dpi;
        // Integer division: at 300 dpi the quarter-inch step is 75 px, so every fourth line (300,
        // 600, ...) is an inch line.
        var fine = dpi / 4;
        var labelY = dpi * 0.15f;

        // Lines start one step in and stop before the far edge, so no line is drawn on the page
        // border itself.
        for (var x = fine; x < width; x += fine)
        {
            var isInch = x % inch == 0;
            g.DrawLine(isInch ? dark : light, x, 0, x, height);
            if (isInch)
                g.DrawString((x / inch).ToString(CultureInfo.InvariantCulture) + "\"", font, inkBrush,
                    x + 4f, labelY);
        }

        for (var y = fine; y < height; y += fine)
        {
            var isInch = y % inch == 0;
            g.DrawLine(isInch ? dark : light, 0, y, width, y);
            if (isInch)
                g.DrawString((y / inch).ToString(CultureInfo.InvariantCulture) + "\"", font, inkBrush,
                    labelY, y + 4f);
        }
    }

    private static void DrawCutSeam(Graphics g, int width, int height, int dpi)
    {
        using var cut = new Pen(Color.Red, Math.Max(3f, dpi / 100f)) { DashStyle = DashStyle.Dash };
        using var label = new Font("Segoe UI", dpi / 15f, FontStyle.Bold, GraphicsUnit.Pixel);
        using var red = new SolidBrush(Color.Red);

        // With every listed paper size taller than wide, a 4x6 sheet at 300 dpi puts the seam at x
        // = 600.
        if (height >= width)
        {
            // Portrait: the seam runs vertically at the midline.
            var x = width / 2;
            g.DrawLine(cut, x, 0, x, height);
            g.DrawString("CUT", label, red, x + dpi / 20f, height / 2f);
        }
        else
        {
            var y = height / 2;
            g.DrawLine(cut, 0, y, width, y);
            g.DrawString("CUT", label, red, width / 2f, y + dpi / 20f);
        }
    }

    private static void DrawEdgeArrows(Graphics g, int width, int height, int dpi)
    {
        // Each corner gets a filled right triangle whose legs are a quarter inch, 75 px at 300
        // dpi.
        var size = dpi / 4;
        using var brush = new SolidBrush(Color.FromArgb(40, 40, 40));
        g.FillPolygon(brush, new Point[] { new(0, 0), new(size, 0), new(0, size) });
        g.FillPolygon(brush, new Point[] { new(width, 0), new(width - size, 0), new(width, size) });
        g.FillPolygon(brush, new Point[] { new(0, height), new(size, height), new(0, height - size) });
        g.FillPolygon(brush, new Point[] { new(width, height), new(width - size, height), new(width, height - size) });
    }

    private static void DrawHeader(Graphics g, PrinterConfig config, int width, int dpi)
    {
        using var font = new Font("Segoe UI", dpi / 12f, FontStyle.Bold, GraphicsUnit.Pixel);
        using var brush = new SolidBrush(Color.FromArgb(40, 40, 40));
        var text = string.Create(CultureInfo.InvariantCulture,
            $"SysaVan test grid — {config.Name} ({config.PaperSize}{(config.IsStripConfig ? ", strips" : "")})  offset {config.OffsetX},{config.OffsetY}  bleed {config.BleedPx}");
        // The measured text width centres the header horizontally; it sits 0.4 inch from the top.
        var size = g.MeasureString(text, font);
        g.DrawString(text, font, brush, (width - size.Width) / 2, dpi * 0.4f);
    }
}
