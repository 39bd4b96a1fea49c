/*
 * Shows an element only while the bound SyncStatus equals the status named by the converter
 * parameter; any other case collapses it.
 */
using SysaVan.Booth.ViewModels;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SysaVan.Booth.Resources.Converters;

public sealed class SyncStatusToVisibilityConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not SyncStatus current || parameter is null)
        {
            return Visibility.Collapsed;
        }

        // The parameter's string form is parsed case-sensitively, so a misspelled or wrongly cased
        // name always collapses; numeric strings also parse.
        return System.Enum.TryParse<SyncStatus>(parameter.ToString(), out var target) && current == target
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        => System.Windows.Data.Binding.DoNothing;
}
