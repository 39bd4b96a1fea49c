using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace SysaVan.Booth.Views.Capture;

/// <summary>
/// Text and paint for the smart boxes, which draw themselves: one face (the booth's Inter, then
/// Segoe UI as WPF falls back), centred on a point, shrunk to a width where one is given.
/// </summary>
internal static class SmartText
{
    private static readonly Typeface _face = new(
        new FontFamily("pack://application:,,,/SysaVan.Booth;component/Resources/Fonts/#Inter, Segoe UI"),
        FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);

    /// <summary>A frozen brush of the colour at the opacity, safe to share between boxes.</summary>
    public static Brush Brush(Color color, double opacity)
    {
        var brush = new SolidColorBrush(color) { Opacity = opacity };
        brush.Freeze();
        return brush;
    }

    /// <summary>The text at its size, centred on <paramref name="center"/>.</summary>
    public static void DrawAt(DrawingContext dc, string text, Point center, double size, Brush brush)
    {
        if (string.IsNullOrEmpty(text) || size <= 0) return;
        var formatted = Format(text, size, brush);
        dc.DrawText(formatted, new Point(center.X - formatted.Width / 2, center.Y - formatted.Height / 2));
    }

    /// <summary>The text centred on <paramref name="center"/>, made smaller where it would run wider than <paramref name="width"/>.</summary>
    public static void Draw(DrawingContext dc, string text, Point center, double size, double width, Brush brush)
    {
        if (string.IsNullOrEmpty(text) || size <= 0 || width <= 0) return;
        var wide = Format(text, size, brush).WidthIncludingTrailingWhitespace;
        DrawAt(dc, text, center, wide > width ? size * width / wide : size, brush);
    }

    /// <summary>How wide the text runs at a size.</summary>
    public static double Width(string text, double size) => Format(text, size, Brushes.Black).WidthIncludingTrailingWhitespace;

    private static FormattedText Format(string text, double size, Brush brush) =>
        new(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, _face, size, brush, 1.0);
}
