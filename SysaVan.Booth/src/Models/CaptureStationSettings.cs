/*
 * Defines the JSON-bound settings records for a capture station, covering AI styles and videos,
 * the media a guest may choose, and printing, plus converters that read the AI lists leniently.
 * Each converter parses the whole array and keeps only object entries with a string effectId that
 * passes StudioSessionAiValues.IsStyleId and is not already in the list. A list with no surviving
 * entries reads as null. The printing record normalizes numbers in its init setters, so clamped
 * values apply during deserialization as well as object initialization.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using SysaVan.Booth.Services.Capture.Studio;

namespace SysaVan.Booth.Models;

public sealed record SyncAiVideo
{
    [JsonPropertyName("effectId")]
    public required string EffectId { get; init; } = string.Empty;

    [JsonPropertyName("name")]
    public required string Name { get; init; } = string.Empty;
}

internal sealed class SyncAiVideosConverter : JsonConverter<IReadOnlyList<SyncAiVideo>>
{
    public override IReadOnlyList<SyncAiVideo>? Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // ParseValue consumes the entire JSON value, so the reader is past it even when a
        // non-array such as an object or string makes the method return null instead of throwing.
        JsonElement root = JsonElement.ParseValue(ref reader);
        if (root.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        List<SyncAiVideo> videos = [];
        foreach (JsonElement item in root.EnumerateArray())
        {
            // The duplicate check is an ordinal, case-sensitive comparison against entries already
            // kept, so the first occurrence of an id wins; for two entries with id "a", only the
            // first one's name survives.
            if (item.ValueKind != JsonValueKind.Object
                || !item.TryGetProperty("effectId", out JsonElement idProp)
                || idProp.ValueKind != JsonValueKind.String
                || !StudioSessionAiValues.IsStyleId(idProp.GetString())
                || videos.Exists(video => video.EffectId == idProp.GetString()))
            {
                continue;
            }

            // A missing or non-string name does not drop the entry; it becomes an empty string.
            videos.Add(new SyncAiVideo
            {
                EffectId = idProp.GetString()!,
                Name = item.TryGetProperty("name", out JsonElement nameProp)
                    && nameProp.ValueKind == JsonValueKind.String
                    ? nameProp.GetString() ?? string.Empty
                    : string.Empty
            });
        }

        // An array whose entries were all rejected, or an empty array, returns null rather than an
        // empty list, so it looks the same as an absent property.
        return videos.Count == 0 ? null : videos;
    }

    public override void Write(
        Utf8JsonWriter writer,
        IReadOnlyList<SyncAiVideo> value,
        JsonSerializerOptions options)
    {
        writer.WriteStartArray();
        // A null list is written as an empty array; each item goes through the serializer with the
        // same options, so the record's JsonPropertyName names are used.
        foreach (SyncAiVideo video in value ?? [])
        {
            JsonSerializer.Serialize(writer, video, options);
        }

        writer.WriteEndArray();
    }
}

public sealed record SyncAiStyle
{
    [JsonPropertyName("effectId")]
    public required string EffectId { get; init; } = string.Empty;

    [JsonPropertyName("name")]
    public required string Name { get; init; } = string.Empty;

    [JsonPropertyName("sample")]
    public string? Sample { get; init; }
}

internal sealed class SyncAiStylesConverter : JsonConverter<IReadOnlyList<SyncAiStyle>>
{
    public override IReadOnlyList<SyncAiStyle>? Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        JsonElement root = JsonElement.ParseValue(ref reader);
        if (root.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        List<SyncAiStyle> styles = [];
        foreach (JsonElement item in root.EnumerateArray())
        {
            // Same filtering as the video converter: wrong shape, invalid id, or a repeated id
            // skips the entry silently.
            if (item.ValueKind != JsonValueKind.Object
                || !item.TryGetProperty("effectId", out JsonElement idProp)
                || idProp.ValueKind != JsonValueKind.String
                || !StudioSessionAiValues.IsStyleId(idProp.GetString())
                || styles.Exists(style => style.EffectId == idProp.GetString()))
            {
                continue;
            }

            // Sample keeps null when the property is absent or not a string, whereas Name falls
            // back to an empty string.
            styles.Add(new SyncAiStyle
            {
                EffectId = idProp.GetString()!,
                Name = item.TryGetProperty("name", out JsonElement nameProp)
                    && nameProp.ValueKind == JsonValueKind.String
                    ? nameProp.GetString() ?? string.Empty
                    : string.Empty,
                Sample = item.TryGetProperty("sample", out JsonElement sampleProp)
                    && sampleProp.ValueKind == JsonValueKind.String
                    ? sampleProp.GetString()
                    : null
            });
        }

        return styles.Count == 0 ? null : styles;
    }

    public override void Write(
        Utf8JsonWriter writer,
        IReadOnlyList<SyncAiStyle> value,
        JsonSerializerOptions options)
    {
        writer.WriteStartArray();
        foreach (SyncAiStyle style in value ?? [])
        {
            JsonSerializer.Serialize(writer, style, options);
        }

        writer.WriteEndArray();
    }
}

/// <summary>Capture media types the guest may choose.</summary>
public sealed record SyncCaptureGuestVisible
{
    [JsonPropertyName("output")]
    public bool Output { get; init; } = true;

    [JsonPropertyName("singles")]
    public bool Singles { get; init; } = true;

    [JsonPropertyName("gif")]
    public bool Gif { get; init; } = true;

    [JsonPropertyName("originals")]
    public bool Originals { get; init; } = true;

    [JsonIgnore]
    public bool Video { get; init; } = true;

    /// <summary>
    /// Video is only written when off: true maps to null, which WhenWritingNull omits, and false
    /// writes "video": false.
    /// </summary>
    [JsonInclude]
    [JsonPropertyName("video")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    private bool? VideoWhenOff
    {
        get => Video ? null : false;
        // On read, a JSON null counts as true, and an absent property leaves the default true, so
        // only an explicit false turns video off.
        init => Video = value ?? true;
    }
}

public sealed record SyncCapturePrinting
{
    /// <summary>
    /// Defaults to 1 so an omitted copies property reads as one copy.
    /// </summary>
    private readonly int _copies = 1;

    /// <summary>Print sheets without a guest prompt.</summary>
    [JsonPropertyName("autoPrint")]
    public bool AutoPrint { get; init; }

    [JsonPropertyName("prints")]
    public bool Prints { get; init; } = true;

    [JsonPropertyName("photos")]
    public bool Photos { get; init; }

    [JsonPropertyName("aiTransforms")]
    public bool AiTransforms { get; init; }

    [JsonPropertyName("aiPrint")]
    public bool AiPrint { get; init; }

    [JsonPropertyName("copies")]
    public int Copies
    {
        get => _copies;
        // Out-of-range values are clamped rather than rejected, e.g. 5 becomes 3 and 0 becomes 1.
        init => _copies = Math.Clamp(value, 1, 3);
    }

    [JsonPropertyName("guestPrints")]
    public int? GuestPrints
    {
        get => _guestPrints;
        // A given value is clamped to 0..10, e.g. 12 becomes 10 and -1 becomes 0; null stays null.
        init => _guestPrints = value is { } guestPrints
            ? Math.Clamp(guestPrints, 0, 10)
            : null;
    }

    private readonly int? _guestPrints;

    /// <summary>Max prints allowed for the whole event/session. Null or invalid = unlimited.</summary>
    [JsonPropertyName("eventLimit")]
    public int? EventLimit
    {
        get => _eventLimit;
        // Out-of-range values are discarded rather than clamped, e.g. 0 or 10000 become null.
        init => _eventLimit = value is >= 1 and <= 9999 ? value : null;
    }

    private readonly int? _eventLimit;

    [JsonPropertyName("stationPrints")]
    public bool StationPrints { get; init; }
}
