using System.Text.Json;
using System.Text.Json.Serialization;

using SysaVan.Booth.Models;

namespace SysaVan.Booth.Services.OfflineStation;

/// <summary>
/// Serializes <see cref="BoothMode"/> as a snake_case wire string
/// ("online" / "offline_station") rather than the integer-enum default,
/// so that settings.json remains editable by hand when diagnosing a
/// station. Read path falls back to <see cref="BoothMode.Online"/> for any
/// unknown value -- the fail-safe (a corrupted settings.json must NOT
/// silently flip the booth into offline mode).
///
/// Wire format:
/// <list type="bullet">
///   <item><see cref="BoothMode.Online"/> ⇌ <c>"online"</c></item>
///   <item><see cref="BoothMode.OfflineStation"/> ⇌ <c>"offline_station"</c></item>
///   <item>anything else on read ⇒ <see cref="BoothMode.Online"/></item>
/// </list>
/// </summary>
public sealed class BoothModeJsonConverter : JsonConverter<BoothMode>
{
    /// <summary>
    /// These strings are the persisted wire format; changing them makes existing settings.json
    /// files read as Online.
    /// </summary>
    private const string OnlineString = "online";
    private const string OfflineStationString = "offline_station";

    public override BoothMode Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A number, null or object token returns Online without reading further; Read must leave
        // the reader on the token it was handed, which a scalar does.
        if (reader.TokenType != JsonTokenType.String)
        {
            return BoothMode.Online;
        }

        var raw = reader.GetString();
        return raw switch
        {
            OnlineString => BoothMode.Online,
            OfflineStationString => BoothMode.OfflineStation,
            // Unknown wire value -> fail-safe Online. Don't throw: a future
            // booth version writing a third mode value must not crash an
            // older booth at boot.
            _ => BoothMode.Online,
        };
    }

    public override void Write(Utf8JsonWriter writer, BoothMode value, JsonSerializerOptions options)
    {
        // Any unlisted enum value is written as "online", matching the read-side fallback.
        var wire = value switch
        {
            BoothMode.OfflineStation => OfflineStationString,
            _ => OnlineString,
        };
        writer.WriteStringValue(wire);
    }
}
