using System.Text.Json;
using System.Text.Json.Serialization;

namespace SysaVan.Booth.Models;

/// <summary>
/// The print flow a device is running, as sent by the server. The <c>countdown</c> map keeps whatever keys the
/// server sends. Immutable record whose collections, parts, colours and fonts are never null.
/// </summary>
public sealed record SyncStudio
{
    /// <summary>
    /// Value the server is expected to send in fieldPictures once the pictures are ready; nothing
    /// in this record checks it.
    /// </summary>
    public const string FieldPicturesReady = "ready";

    /// <summary>
    /// Every backing field starts at an empty value, so a key missing from the JSON leaves a usable
    /// default rather than null.
    /// </summary>
    private readonly string _presetId = string.Empty;
    private readonly string _name = string.Empty;
    private readonly SyncStudioPart _flow = new SyncStudioPart();
    private readonly SyncStudioPart _screens = new SyncStudioPart();
    private readonly SyncStudioPart _print = new SyncStudioPart();
    private readonly SyncStudioPart _overlay = new SyncStudioPart();
    private readonly IReadOnlyList<SyncStudioPart> _prints = Array.Empty<SyncStudioPart>();
    private readonly IReadOnlyList<SyncStudioPicture> _pictures = Array.Empty<SyncStudioPicture>();
    private readonly string _fieldPictures = string.Empty;
    private readonly SyncStudioColors _colors = new SyncStudioColors();
    private readonly SyncStudioFonts _fonts = new SyncStudioFonts();

    [JsonPropertyName("presetId")]
    public string PresetId
    {
        get => _presetId;
        // Init accessors coerce an explicit JSON null to the same default, so readers never need
        // null checks.
        init => _presetId = value ?? string.Empty;
    }

    [JsonPropertyName("name")]
    public string Name
    {
        get => _name;
        init => _name = value ?? string.Empty;
    }

    [JsonPropertyName("flow")]
    public SyncStudioPart Flow
    {
        get => _flow;
        // A null part becomes an empty part with Id "" and DesignVersion 0, not a missing one.
        init => _flow = value ?? new SyncStudioPart();
    }

    [JsonPropertyName("screens")]
    public SyncStudioPart Screens
    {
        get => _screens;
        init => _screens = value ?? new SyncStudioPart();
    }

    [JsonPropertyName("print")]
    public SyncStudioPart Print
    {
        get => _print;
        init => _print = value ?? new SyncStudioPart();
    }

    [JsonPropertyName("overlay")]
    public SyncStudioPart Overlay
    {
        get => _overlay;
        init => _overlay = value ?? new SyncStudioPart();
    }

    [JsonPropertyName("prints")]
    public IReadOnlyList<SyncStudioPart> Prints
    {
        get => _prints;
        // Shared empty arrays are used for absent lists; they cannot be mutated, so sharing them
        // across instances is harmless.
        init => _prints = value ?? Array.Empty<SyncStudioPart>();
    }

    [JsonPropertyName("pictures")]
    public IReadOnlyList<SyncStudioPicture> Pictures
    {
        get => _pictures;
        init => _pictures = value ?? Array.Empty<SyncStudioPicture>();
    }

    [JsonPropertyName("fieldPictures")]
    public string FieldPictures
    {
        get => _fieldPictures;
        init => _fieldPictures = value ?? string.Empty;
    }

    /// <summary>
    /// The only reference member left nullable: an absent logo stays null so callers can tell
    /// "none" from an empty path.
    /// </summary>
    [JsonPropertyName("sponsorLogo")]
    public string? SponsorLogo { get; init; }

    [JsonPropertyName("colors")]
    public SyncStudioColors Colors
    {
        get => _colors;
        init => _colors = value ?? new SyncStudioColors();
    }

    [JsonPropertyName("fonts")]
    public SyncStudioFonts Fonts
    {
        get => _fonts;
        init => _fonts = value ?? new SyncStudioFonts();
    }

    /// <summary>
    /// Countdown values by key; copied into a <c>StringComparer.Ordinal</c> dictionary on deserialise and
    /// <c>null</c> when any value is not a string.
    /// </summary>
    [JsonPropertyName("countdown")]
    [JsonConverter(typeof(SyncStudioCountdownConverter))]
    public IReadOnlyDictionary<string, string>? Countdown { get; init; }
}

/// <summary>
/// Deserialises the <c>countdown</c> object into an ordinal-comparer map of strings; a non-object value or any
/// non-string value makes the converter return <c>null</c>.
/// </summary>
internal sealed class SyncStudioCountdownConverter : JsonConverter<IReadOnlyDictionary<string, string>?>
{
    public override IReadOnlyDictionary<string, string>? Read(ref Utf8JsonReader reader, Type typeToConvert,
        JsonSerializerOptions options)
    {
        // Parsing the whole value first consumes it from the reader even when it is rejected, so
        // the surrounding object keeps reading from the right position.
        var element = JsonElement.ParseValue(ref reader);
        if (element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var answers = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var property in element.EnumerateObject())
        {
            // One non-string value discards the whole map rather than keeping the string entries,
            // so a partly usable countdown is never seen.
            if (property.Value.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            // A repeated key keeps its last value instead of throwing.
            answers[property.Name] = property.Value.GetString()!;
        }

        return answers;
    }

    public override void Write(Utf8JsonWriter writer, IReadOnlyDictionary<string, string>? value,
        JsonSerializerOptions options)
    {
        // Assumes a non-null value; a null countdown reaching this writer throws.
        JsonSerializer.Serialize(writer, value!.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal),
            options);
    }
}

/// <summary>
/// Deserialises a studio value; a <see cref="JsonException"/> during construction produces <c>null</c>
/// instead of failing the surrounding object.
/// </summary>
internal sealed class SyncStudioOrNullConverter : JsonConverter<SyncStudio?>
{
    public override SyncStudio? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // The value is buffered before deserialising so a failure inside it still leaves the outer
        // reader positioned past this value.
        var element = JsonElement.ParseValue(ref reader);
        try
        {
            return element.Deserialize<SyncStudio>(options);
        }
        catch (JsonException)
        {
            // Only JsonException is absorbed; other exceptions still propagate and fail the
            // caller.
            return null;
        }
    }

    public override void Write(Utf8JsonWriter writer, SyncStudio? value, JsonSerializerOptions options)
    {
        JsonSerializer.Serialize(writer, value, options);
    }
}

/// <summary>
/// One selected studio part: the server's <c>id</c>/<c>designVersion</c>/optional <c>name</c> kept as sent,
/// and the optional <c>definition</c> retained as a raw <see cref="JsonElement"/>.
/// </summary>
public sealed record SyncStudioPart
{
    private readonly string _id = string.Empty;

    [JsonPropertyName("id")]
    public string Id
    {
        get => _id;
        init => _id = value ?? string.Empty;
    }

    [JsonPropertyName("designVersion")]
    public int DesignVersion { get; init; }

    [JsonPropertyName("name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Name { get; init; }

    /// <summary>
    /// Default(JsonElement) has ValueKind Undefined when "definition" is absent, and it is then
    /// left out on write.
    /// </summary>
    [JsonPropertyName("definition")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public JsonElement Definition { get; init; }
}

/// <summary>
/// One selected picture-area assignment: the design, element, variant and version it belongs to, plus the
/// asset file name.
/// </summary>
public sealed record SyncStudioPicture
{
    private readonly string _designType = string.Empty;
    private readonly string _designId = string.Empty;
    private readonly string _elementId = string.Empty;
    private readonly string _variant = string.Empty;
    private readonly string _asset = string.Empty;

    [JsonPropertyName("designType")]
    public string DesignType
    {
        get => _designType;
        init => _designType = value ?? string.Empty;
    }

    [JsonPropertyName("designId")]
    public string DesignId
    {
        get => _designId;
        init => _designId = value ?? string.Empty;
    }

    [JsonPropertyName("elementId")]
    public string ElementId
    {
        get => _elementId;
        init => _elementId = value ?? string.Empty;
    }

    [JsonPropertyName("variant")]
    public string Variant
    {
        get => _variant;
        init => _variant = value ?? string.Empty;
    }

    [JsonPropertyName("designVersion")]
    public int DesignVersion { get; init; }

    [JsonPropertyName("asset")]
    public string Asset
    {
        get => _asset;
        init => _asset = value ?? string.Empty;
    }
}

/// <summary>
/// The selected studio theme colours. Each absent/null colour resolves to a fallback literal, so the renderer
/// never sees a missing colour.
/// </summary>
public sealed record SyncStudioColors
{
    /// <summary>
    /// Fallbacks used both when a colour key is absent and when it is null; an empty string is kept
    /// as sent.
    /// </summary>
    private const string DefaultMain = "#FB0A6F";
    private const string DefaultBackground = "#0F0C24";
    private const string DefaultText = "#FFFFFF";
    private const string DefaultAccent = "#00D4AA";
    private const string DefaultDark = "#1C263A";

    private readonly string _main = DefaultMain;
    private readonly string _background = DefaultBackground;
    private readonly string _text = DefaultText;
    private readonly string _accent = DefaultAccent;
    private readonly string _dark = DefaultDark;

    [JsonPropertyName("main")]
    public string Main
    {
        get => _main;
        init => _main = value ?? DefaultMain;
    }

    [JsonPropertyName("background")]
    public string Background
    {
        get => _background;
        init => _background = value ?? DefaultBackground;
    }

    [JsonPropertyName("text")]
    public string Text
    {
        get => _text;
        init => _text = value ?? DefaultText;
    }

    [JsonPropertyName("accent")]
    public string Accent
    {
        get => _accent;
        init => _accent = value ?? DefaultAccent;
    }

    [JsonPropertyName("dark")]
    public string Dark
    {
        get => _dark;
        init => _dark = value ?? DefaultDark;
    }
}

/// <summary>
/// The selected studio fonts. Each absent/null key resolves to a fallback literal.
/// </summary>
public sealed record SyncStudioFonts
{
    /// <summary>
    /// Font fallbacks apply only to absent or null keys, not to empty strings.
    /// </summary>
    private const string DefaultDisplay = "Montserrat";
    private const string DefaultBody = "Inter";

    private readonly string _display = DefaultDisplay;
    private readonly string _body = DefaultBody;

    [JsonPropertyName("display")]
    public string Display
    {
        get => _display;
        init => _display = value ?? DefaultDisplay;
    }

    [JsonPropertyName("body")]
    public string Body
    {
        get => _body;
        init => _body = value ?? DefaultBody;
    }
}
