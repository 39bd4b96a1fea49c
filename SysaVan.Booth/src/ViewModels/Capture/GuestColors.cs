using System.Windows.Media;
using SysaVan.Booth.Models;

namespace SysaVan.Booth.ViewModels.Capture;

/// <summary>The studio's colours as the guest screens paint them.</summary>
public sealed record GuestColors(Color Main, Color Background, Color Text, Color? Accent, Color Dark)
{
    /// <summary>The studio's defaults, for screens drawn before any design is read.</summary>
    public static readonly GuestColors Default = From(new SyncStudioColors());

    /// <summary>
    /// From the studio's hex strings; one that doesn't read falls back to the default's, and an
    /// accent that doesn't read is left out.
    /// </summary>
    public static GuestColors From(SyncStudioColors colors)
    {
        ArgumentNullException.ThrowIfNull(colors);
        var fallback = new SyncStudioColors();
        return new(
            Parse(colors.Main) ?? Parse(fallback.Main)!.Value,
            Parse(colors.Background) ?? Parse(fallback.Background)!.Value,
            Parse(colors.Text) ?? Parse(fallback.Text)!.Value,
            Parse(colors.Accent),
            Parse(colors.Dark) ?? Parse(fallback.Dark)!.Value);
    }

    /// <summary>#RGB, #RRGGBB or #AARRGGBB; null for anything else.</summary>
    public static Color? Parse(string? hex)
    {
        if (hex is null || !hex.StartsWith('#')) return null;
        var digits = hex[1..];
        if (digits.Length == 3) digits = string.Concat(digits.Select(digit => $"{digit}{digit}"));
        if (digits.Length == 6) digits = "FF" + digits;
        if (digits.Length != 8 || !uint.TryParse(digits, System.Globalization.NumberStyles.HexNumber, null, out var argb)) return null;
        return Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
    }
}
