using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SysaVan.Booth.Resources.Converters;

/// <summary>
/// Splits a status line at " · " and turns every regular space inside a part into a
/// <see cref="NoBreakSpace"/>, so WPF wraps the line only between parts.
/// </summary>
public sealed class NoBreakWithinPartsConverter : System.Windows.Data.IValueConverter
{
    /// <summary>The character that takes the place of a regular space within a part.</summary>
    public const char NoBreakSpace = '\u00A0';

    public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
    {
        // Values that aren't strings pass through unchanged.
        return value is string line ? KeepPartsWhole(line) : value;
    }

    public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        => System.Windows.Data.Binding.DoNothing;

    /// <summary>Rejoins the parts with " · " and keeps every part whole.</summary>
    public static string KeepPartsWhole(string line)
    {
        System.ArgumentNullException.ThrowIfNull(line);

        // The separator must match exactly, with a space on each side; a lone "·" stays inside its
        // part. For example, "Wi-Fi ok · 3 left" keeps "Wi-Fi ok" and "3 left" each whole.
        var parts = line.Split(" · ");
        return string.Join(" · ", parts.Select(part => part.Replace(' ', NoBreakSpace)));
    }
}
