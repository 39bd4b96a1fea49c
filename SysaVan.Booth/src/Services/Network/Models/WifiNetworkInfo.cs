/*
 * Immutable record pairing an SSID with its security type and signal percentage.
 */
namespace SysaVan.Booth.Services.Network.Models;

public sealed record WifiNetworkInfo(string Ssid, WifiSecurity Security, int SignalPercent);
