/*
 * Immutable record of an SSID, security type and signal strength percentage.
 */
namespace SysaVan.Booth.Services.Network.Models;

public sealed record WifiInterfaceInfo(string Ssid, WifiSecurity Security, int SignalPercent);
