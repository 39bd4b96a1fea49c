namespace SysaVan.Booth.Services.Network.Models;

/// <summary>Wi-Fi security of a network; stored through <see cref="WifiSecurityJsonConverter"/>.</summary>
public enum WifiSecurity
{
    Open,
    Wep,
    Wpa,
    Wpa2,
    Wpa3,
}
