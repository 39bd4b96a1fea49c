/*
 * A null or non-bool value also shows the element; converting back gives true for any Visibility
 * other than Visible, and false for Visible or a non-Visibility value.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SysaVan.Booth.Resources.Converters;

/// <summary>Visible when the bound bool is false.</summary>
public sealed class InvertBoolToVisibilityConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        => value is bool b && b ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        => value is Visibility v && v != Visibility.Visible;
}
