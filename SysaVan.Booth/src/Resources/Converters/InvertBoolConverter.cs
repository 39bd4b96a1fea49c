using System.Globalization;
using System.Windows.Data;

namespace SysaVan.Booth.Resources.Converters;

/// <summary>Inverts a boolean in either binding direction; anything else becomes true.</summary>
public sealed class InvertBoolConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        => value is bool b ? !b : true;

    public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        => value is bool b ? !b : true;
}
