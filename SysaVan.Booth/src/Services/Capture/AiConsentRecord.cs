using System.Text.Json;
using System.Text.Json.Serialization;

namespace SysaVan.Booth.Services.Capture;

/// <summary>
/// A guest's Make on the AI choice screen: the session, the consent words' version, when, and
/// what it covered. Kept as JSON on the session's row and sent with each upload.
/// </summary>
public sealed record AiConsentRecord(
    [property: JsonPropertyName("format")] int Format,
    [property: JsonPropertyName("sessionId")] string SessionId,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("at")] DateTimeOffset AnsweredAt,
    [property: JsonPropertyName("photo")] bool Photo,
    [property: JsonPropertyName("video")] bool Video)
{
    public static AiConsentRecord At(string sessionId, string version, DateTimeOffset at, bool photo, bool video) =>
        new(CaptureAiConsent.AiConsentFormat, sessionId, version, at, photo, video);

    public string ToJson() => JsonSerializer.Serialize(this);

    /// <summary>Null for no record, or for one that doesn't read.</summary>
    public static AiConsentRecord? FromJson(string? json)
    {
        if (string.IsNullOrEmpty(json)) return null;
        try
        {
            return JsonSerializer.Deserialize<AiConsentRecord>(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
