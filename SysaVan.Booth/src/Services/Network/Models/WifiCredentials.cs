/*
 * Immutable record holding an SSID, its security type and a password.
 */
namespace SysaVan.Booth.Services.Network.Models;

public sealed record WifiCredentials(string Ssid, WifiSecurity Security, string Password);
