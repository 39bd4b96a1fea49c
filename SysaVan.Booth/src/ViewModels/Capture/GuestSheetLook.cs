using System.Windows.Media;

namespace SysaVan.Booth.ViewModels.Capture;

/// <summary>
/// What the guest's sheets are painted with.
///
/// Twelve brushes, derived once from the guest colours, so that the sheet's text
/// always reads against its own card.
/// </summary>
public sealed record GuestSheetLook(
    Brush Scrim,
    Brush Card,
    Brush Line,
    Brush Text,
    Brush Muted,
    Brush Faint,
    Brush Key,
    Brush KeyLine,
    Brush Send,
    Brush SendText,
    Brush Agree,
    Brush AgreeText)
{
    /// <summary>The WCAG minimum for text: 3:1 for text already large, which the guest's text is.</summary>
    private const double MinContrast = 3.0;

    private static readonly Color _labelLight = Colors.White;
    /// <summary>
    /// Used when white falls short of 3:1 against a fill, as on light colours.
    /// </summary>
    private static readonly Color _labelDark = Color.FromRgb(0x0F, 0x0C, 0x24);

    /// <summary>
    /// Derived from the guest colours. The scrim is the background at 88 % opacity; the
    /// card is the dark colour. Ink is the text colour where it reads against the card,
    /// and otherwise whichever of white and nearly-black does.
    /// </summary>
    public static GuestSheetLook From(GuestColors colors)
    {
        ArgumentNullException.ThrowIfNull(colors);

        // Below 3:1 the theme's text colour is dropped for white or nearly-black, so every
        // ink-derived brush stays readable on the card.
        var ink = Contrast(colors.Text, colors.Dark) >= MinContrast
            ? colors.Text
            : LabelOn(colors.Dark);

        return new(
            Scrim: Brush(colors.Background, 0.88),
            Card: Brush(colors.Dark),
            Line: Brush(ink, 0.10),
            Text: Brush(ink),
            Muted: Brush(ink, 0.6),
            Faint: Brush(ink, 0.5),
            Key: Brush(ink, 0.07),
            KeyLine: Brush(ink, 0.10),
            Send: Brush(colors.Main),
            SendText: Brush(LabelOn(colors.Main)),
            Agree: Brush(ink),
            AgreeText: Brush(colors.Dark));
    }

    /// <summary>White where it reads against the fill, nearly-black otherwise.</summary>
    private static Color LabelOn(Color fill) =>
        Contrast(_labelLight, fill) >= MinContrast ? _labelLight : _labelDark;

    /// <summary>WCAG contrast ratio between two colours.</summary>
    private static double Contrast(Color a, Color b)
    {
        var la = Luminance(a);
        var lb = Luminance(b);
        var light = Math.Max(la, lb);
        var dark = Math.Min(la, lb);
        // The 0.05 added to each side stands for ambient flare; the ratio runs from 1 (same
        // colour) to 21 (white on black).
        return (light + 0.05) / (dark + 0.05);
    }

    private static double Luminance(Color color) =>
        0.2126 * Channel(color.R) + 0.7152 * Channel(color.G) + 0.0722 * Channel(color.B);

    private static double Channel(byte value)
    {
        var channel = value / 255.0;
        // sRGB gamma is undone per channel: below the knee the curve is linear, above it a 2.4
        // power, so 128 gives about 0.216.
        return channel <= 0.03928
            ? channel / 12.92
            : Math.Pow((channel + 0.055) / 1.055, 2.4);
    }

    /// <summary>A frozen brush of the colour at the given opacity.</summary>
    private static SolidColorBrush Brush(Color color, double opacity = 1)
    {
        // Opacity is set on the brush, so a colour's own alpha and this factor multiply.
        var brush = new SolidColorBrush(color) { Opacity = opacity };
        // Frozen brushes can be shared across threads and are not tracked for change, since the
        // look is made once and only read.
        brush.Freeze();
        return brush;
    }
}
