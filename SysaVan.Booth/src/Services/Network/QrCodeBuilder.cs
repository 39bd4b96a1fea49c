/*
 * Builds the text strings that QR codes encode: a Wi-Fi join string from credentials, and a
 * checked http(s) URL. The Wi-Fi path maps the security type to a token, escapes the SSID and
 * password with WifiPayloadEscape, then assembles the fields. Both paths log a warning, without
 * failing, when the result exceeds 4096 characters.
 */
using Microsoft.Extensions.Logging;

using SysaVan.Booth.Services.Network.Models;

namespace SysaVan.Booth.Services.Network;

public sealed class QrCodeBuilder : IQrCodeBuilder
{
    private const int LengthWarningChars = 4096;
    private readonly ILogger<QrCodeBuilder> _log;

    public QrCodeBuilder(ILogger<QrCodeBuilder> log)
    {
        _log = log;
    }

    public string BuildWifiPayload(WifiCredentials credentials)
    {
        var t = TokenFor(credentials.Security);
        var s = WifiPayloadEscape.Escape(credentials.Ssid);
        var p = WifiPayloadEscape.Escape(credentials.Password);
        // H is the format's hidden-network flag, always written as false here, and the double
        // semicolon ends the record. Example: open network "Cafe;1" with an empty password gives
        // WIFI:T:nopass;S:Cafe\;1;P:;H:false;;
        var payload = $"WIFI:T:{t};S:{s};P:{p};H:false;;";
        WarnIfLong(payload, kind: "WIFI");
        return payload;
    }

    public string BuildUrlPayload(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            throw new ArgumentException("URL is null, empty, or whitespace.", nameof(url));
        }

        // UriKind.Absolute rejects relative input such as "/booth". The caller's string, not the
        // parsed Uri, is what gets returned.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed))
        {
            throw new ArgumentException($"URL is not a well-formed absolute URI: '{url}'.", nameof(url));
        }

        // Only an http(s) URL scheme is accepted
        if (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps)
        {
            throw new ArgumentException($"URL scheme must be http or https; got '{parsed.Scheme}'.", nameof(url));
        }

        WarnIfLong(url, kind: "URL");
        return url;
    }

    // Open -> nopass; anything else claims a real password.
    private static string TokenFor(WifiSecurity security) => security switch
    {
        WifiSecurity.Open => "nopass",
        WifiSecurity.Wep => "WEP",
        WifiSecurity.Wpa or WifiSecurity.Wpa2 or WifiSecurity.Wpa3 => "WPA",
        _ => "WPA"
    };

    private void WarnIfLong(string payload, string kind)
    {
        // Length is counted in UTF-16 chars, not in encoded bytes.
        if (payload.Length > LengthWarningChars)
        {
            _log.LogWarning(
                "{Kind} QR payload is {Length} chars, approaching QR ECC-H data capacity. Some scanners may fail to decode.",
                kind,
                payload.Length);
        }
    }
}
