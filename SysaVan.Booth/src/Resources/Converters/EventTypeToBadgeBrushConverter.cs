/*
 * Picks a badge brush for an event type from application resources, using a converter parameter
 * that holds two comma-separated resource keys.
 */
using SysaVan.Booth.Models;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SysaVan.Booth.Resources.Converters;

public sealed class EventTypeToBadgeBrushConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not EventType type || parameter is not string pair)
        {
            return System.Windows.Data.Binding.DoNothing;
        }

        var resourceKeys = pair.Split(',', System.StringSplitOptions.TrimEntries);
        if (resourceKeys.Length < 2)
        {
            return System.Windows.Data.Binding.DoNothing;
        }

        // With parameter "A, B", TrimEntries gives ["A", "B"]: Capture events look up "B", every
        // other type looks up "A", and keys after the second are ignored.
        var key = type == EventType.Capture ? resourceKeys[1] : resourceKeys[0];
        // With no application or no resource under that key, the binding keeps its current value.
        return Application.Current?.TryFindResource(key) ?? System.Windows.Data.Binding.DoNothing;
    }

    public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        => System.Windows.Data.Binding.DoNothing;
}
