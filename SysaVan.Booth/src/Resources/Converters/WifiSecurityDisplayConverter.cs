/*
 * Turns a WifiSecurity value into its display label, either through a binding or through the
 * static Display method; converting back is not supported.
 */
using SysaVan.Booth.Services.Network.Models;
using System.Globalization;
using System.Windows.Data;

namespace SysaVan.Booth.Resources.Converters;

public sealed class WifiSecurityDisplayConverter : System.Windows.Data.IValueConverter
{
    /// <summary>
    /// Values without a listed label fall back to their enum name in upper case.
    /// </summary>
    public static string Display(WifiSecurity security) => security switch
    {
        WifiSecurity.Open => "Open",
        WifiSecurity.Wep => "WEP",
        WifiSecurity.Wpa => "WPA",
        WifiSecurity.Wpa2 => "WPA2",
        WifiSecurity.Wpa3 => "WPA3",
        _ => security.ToString().ToUpperInvariant(),
    };

    /// <summary>
    /// A null or non-WifiSecurity value shows as an empty string.
    /// </summary>
    public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        => value is WifiSecurity wifiSecurity ? Display(wifiSecurity) : string.Empty;

    public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        => System.Windows.Data.Binding.DoNothing;
}
