/*
 * Shows an element for a bound true and collapses it for false, null or any non-bool; converting
 * back yields true only for Visible.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SysaVan.Booth.Resources.Converters;

public sealed class BoolToVisibilityConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        => value is bool b && b ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        => value is Visibility v && v == Visibility.Visible;
}
