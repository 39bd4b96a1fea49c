using System.Text.Json;
using System.Text.Json.Serialization;

namespace SysaVan.Booth.Services.Network.Models;

/// <summary>
/// Reads and writes WifiSecurity as lowercase JSON strings, and anything unrecognized maps to Wpa2.
/// </summary>
public sealed class WifiSecurityJsonConverter : JsonConverter<WifiSecurity>
{
    // Lowercase string tokens for the enum values
    private const string OpenString = "open";
    private const string WepString = "wep";
    private const string WpaString = "wpa";
    private const string Wpa2String = "wpa2";
    private const string Wpa3String = "wpa3";

    public override WifiSecurity Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A number, null or any other non-string token is read as Wpa2 without throwing.
        if (reader.TokenType != JsonTokenType.String)
        {
            // non-string payloads fall back to Wpa2
            return WifiSecurity.Wpa2;
        }

        // The match is case-sensitive, so "WPA2" is unknown and also lands on Wpa2.
        var s = reader.GetString();
        return s switch
        {
            OpenString => WifiSecurity.Open,
            WepString  => WifiSecurity.Wep,
            WpaString  => WifiSecurity.Wpa,
            Wpa2String => WifiSecurity.Wpa2,
            Wpa3String => WifiSecurity.Wpa3,

            // treat unknown as Wpa2 to match fallback
            _ => WifiSecurity.Wpa2
        };
    }

    /// <summary>
    /// Wpa2 and any undefined enum value are both written as "wpa2", so reading them back gives
    /// Wpa2.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, WifiSecurity value, JsonSerializerOptions options)
    {
        // Emit stable lowercase tokens never the .NET enum name
        var s = value switch
        {
            WifiSecurity.Open => OpenString,
            WifiSecurity.Wep  => WepString,
            WifiSecurity.Wpa  => WpaString,
            WifiSecurity.Wpa3 => Wpa3String,

            // Fallback to Wpa2 (default)
            _ => Wpa2String
        };

        writer.WriteStringValue(s);
    }
}
