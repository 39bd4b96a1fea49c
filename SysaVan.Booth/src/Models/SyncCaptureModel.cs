/*
 * Holds the booth's capture settings as immutable JSON records whose init setters turn an explicit
 * null into the same default the field starts with. The AI consent block is read by a hand-written
 * converter. It accepts only format 1 and needs every required text to be present and non-blank.
 * Otherwise it yields null for the whole block instead of throwing, so a bad consent payload
 * leaves the rest of the capture settings readable.
 */
using System.Text.Json;
using System.Text.Json.Serialization;


namespace SysaVan.Booth.Models;


public sealed record SyncCapture
{
    [JsonPropertyName("version")]
    public int Version { get; init; } = 1;

    private readonly string _makeSingles = "off";
    [JsonPropertyName("makeSingles")]
    public string MakeSingles
    {
        get => _makeSingles;
        // A JSON null for makeSingles still yields "off", so readers never see a null string here.
        init => _makeSingles = value ?? "off";
    }

    [JsonPropertyName("outputGif")]
    public bool OutputGif { get; init; }

    [JsonPropertyName("uploadOriginals")]
    public bool UploadOriginals { get; init; } = true;

    private readonly SyncCaptureGuestVisible _guestVisible = new();
    /// <summary>
    /// A null or missing guestVisible object is replaced by a fresh default instance, so callers
    /// can dereference it without checks.
    /// </summary>
    [JsonPropertyName("guestVisible")]
    public SyncCaptureGuestVisible GuestVisible { get => _guestVisible; init => _guestVisible = value ?? new SyncCaptureGuestVisible(); }

    private readonly string _aiSource = "originals";
    [JsonPropertyName("aiSource")]
    public string AiSource { get => _aiSource; init => _aiSource = value ?? "originals"; }

    private readonly SyncCapturePrinting _printing = new();
    /// <summary>
    /// Same null-to-default rule as GuestVisible, applied to the printing block.
    /// </summary>
    [JsonPropertyName("printing")]
    public SyncCapturePrinting Printing { get => _printing; init => _printing = value ?? new SyncCapturePrinting(); }

    [JsonPropertyName("studio")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonConverter(typeof(SyncStudioOrNullConverter))]
    public SyncStudio? Studio { get; init; }

    [JsonPropertyName("aiStyles")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonConverter(typeof(SyncAiStylesConverter))]
    public IReadOnlyList<SyncAiStyle>? AiStyles { get; init; }

    [JsonPropertyName("videoClips")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool VideoClips { get; init; }

    [JsonPropertyName("aiVideos")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonConverter(typeof(SyncAiVideosConverter))]
    public IReadOnlyList<SyncAiVideo>? AiVideos { get; init; }

    [JsonPropertyName("aiConsent")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonConverter(typeof(SyncAiConsentConverter))]
    public SyncAiConsent? AiConsent { get; init; }
}

/// <summary>
/// The empty-string defaults exist only for direct construction; the converter builds an instance
/// only when every required text is non-blank.
/// </summary>
public sealed record SyncAiConsent
{
    [JsonPropertyName("format")]
    public int Format { get; init; }

    [JsonPropertyName("version")]
    public string Version { get; init; } = string.Empty;

    [JsonPropertyName("photo")]
    public SyncAiConsentWords Photo { get; init; } = new();

    [JsonPropertyName("video")]
    public SyncAiConsentWords Video { get; init; } = new();

    [JsonPropertyName("both")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SyncAiConsentWords? Both { get; init; }

    [JsonPropertyName("cancel")]
    public string Cancel { get; init; } = string.Empty;

    [JsonPropertyName("detailsButton")]
    public string DetailsButton { get; init; } = string.Empty;

    [JsonPropertyName("details")]
    public SyncAiConsentDetails Details { get; init; } = new();

    [JsonPropertyName("detailsUrl")]
    public string? DetailsUrl { get; init; }
}

public sealed record SyncAiConsentWords
{
    [JsonPropertyName("title")]
    public string Title { get; init; } = string.Empty;

    [JsonPropertyName("body")]
    public string Body { get; init; } = string.Empty;

    [JsonPropertyName("confirm")]
    public string Confirm { get; init; } = string.Empty;

    [JsonPropertyName("note")]
    public string Note { get; init; } = string.Empty;
}

public sealed record SyncAiConsentDetails
{
    [JsonPropertyName("title")]
    public string Title { get; init; } = string.Empty;

    [JsonPropertyName("body")]
    public string Body { get; init; } = string.Empty;

    [JsonPropertyName("close")]
    public string Close { get; init; } = string.Empty;
}

internal sealed class SyncAiConsentConverter : JsonConverter<SyncAiConsent>
{
    public override SyncAiConsent? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // ParseValue consumes the whole value, so the reader ends past the block even on the early
        // null returns; a converter that returned without reading would leave the reader
        // misplaced.
        JsonElement consent = JsonElement.ParseValue(ref reader);
        // Only format 1 passes: 2, 0, 1.5 or a string such as "1" all return null.
        if (consent.ValueKind is not JsonValueKind.Object ||
            !consent.TryGetProperty("format", out JsonElement format) ||
            format.ValueKind is not JsonValueKind.Number ||
            !format.TryGetInt32(out int declared) ||
            declared is < 1 or > 1)
        {
            return null; // unreadable or from an API ahead of this build.
        }

        string? version = Text(consent, "version");
        SyncAiConsentWords? photo = Words(consent, "photo");
        SyncAiConsentWords? video = Words(consent, "video");
        string? cancel = Text(consent, "cancel");
        string? detailsButton = Text(consent, "detailsButton");
        SyncAiConsentDetails? details = Details(consent);
        // One blank required text, such as "cancel": " ", drops the entire consent block.
        if (version is null || photo is null || video is null || cancel is null || detailsButton is null || details is null)
        {
            return null;
        }

        return new SyncAiConsent
        {
            Format = declared,
            Version = version,
            Photo = photo,
            Video = video,
            Both = Words(consent, "both"),
            Cancel = cancel,
            DetailsButton = detailsButton,
            Details = details,
            DetailsUrl = Text(consent, "detailsUrl") is { } link && Uri.TryCreate(link, UriKind.Absolute, out Uri? uri) &&
                         (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
                ? link
                : null
        };
    }

    public override void Write(Utf8JsonWriter writer, SyncAiConsent value, JsonSerializerOptions options)
        => JsonSerializer.Serialize(writer, value, options);

    /// <summary>
    /// Returns null for a missing, non-string, empty or whitespace-only value. Other strings come
    /// back untrimmed, so " OK " stays " OK ".
    /// </summary>
    private static string? Text(JsonElement parent, string name)
        => parent.TryGetProperty(name, out JsonElement element) &&
           element.ValueKind is JsonValueKind.String &&
           !string.IsNullOrWhiteSpace(element.GetString()) ? element.GetString() : null;

    /// <summary>
    /// All four texts, including note, are required, and a block that is not a JSON object counts
    /// as missing.
    /// </summary>
    private static SyncAiConsentWords? Words(JsonElement block, string name)
    {
        if (!block.TryGetProperty(name, out JsonElement words) || words.ValueKind is not JsonValueKind.Object)
        {
            return null;
        }

        string? title = Text(words, "title");
        string? body = Text(words, "body");
        string? confirm = Text(words, "confirm");
        string? note = Text(words, "note");
        if (title is null || body is null || confirm is null || note is null)
        {
            return null;
        }

        return new SyncAiConsentWords { Title = title, Body = body, Confirm = confirm, Note = note };
    }

    /// <summary>
    /// Needs a details object with non-blank title, body and close, or the caller rejects the whole
    /// consent.
    /// </summary>
    private static SyncAiConsentDetails? Details(JsonElement block)
    {
        if (!block.TryGetProperty("details", out JsonElement details) || details.ValueKind is not JsonValueKind.Object)
        {
            return null;
        }

        string? title = Text(details, "title");
        string? body = Text(details, "body");
        string? close = Text(details, "close");
        if (title is null || body is null || close is null)
        {
            return null;
        }

        return new SyncAiConsentDetails { Title = title, Body = body, Close = close };
    }
}
