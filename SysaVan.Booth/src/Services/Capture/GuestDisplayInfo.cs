using System.Text.Json.Serialization;

namespace SysaVan.Booth.Services.Capture;

/// <summary>
/// The guest's display: its size in pixels, its scale in percent and its orientation.
/// </summary>
public sealed record GuestDisplayInfo(
    [property: JsonPropertyName("widthPx")] int WidthPx,
    [property: JsonPropertyName("heightPx")] int HeightPx,
    [property: JsonPropertyName("scalePercent")] int ScalePercent,
    [property: JsonPropertyName("orientation")] string Orientation)
{
    public const string Landscape = "landscape";
    public const string Portrait = "portrait";

    /// <summary>The DPI of a display at 100% scale.</summary>
    public const int BaseDpi = 96;

    /// <summary>Builds the wire shape from a measurement; null when the measurement is unusable.</summary>
    public static GuestDisplayInfo? From(int widthPx, int heightPx, int dpi)
    {
        // A zero or negative size or DPI gives null, so the scale division never uses a bad DPI.
        if (widthPx <= 0 || heightPx <= 0 || dpi <= 0)
        {
            return null;
        }

        // For example, 144 DPI gives 150 and 120 DPI gives 125; rounding away from zero turns 97.5
        // into 98.
        var scale = (int)Math.Round(dpi * 100.0 / BaseDpi, MidpointRounding.AwayFromZero);
        // A square display counts as landscape.
        return new GuestDisplayInfo(widthPx, heightPx, scale, widthPx >= heightPx ? Landscape : Portrait);
    }
}
