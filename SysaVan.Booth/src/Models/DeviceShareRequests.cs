/*
 * Request bodies for sharing media by SMS, email or QR code, serialized with System.Text.Json
 * under camelCase property names. The three AI collection records inherit the event, media and
 * contact fields from an abstract base, and each fixes the contact method to its own channel. The
 * plain SMS request repeats the SMS fields but sends no contact method.
 */
using System.Text.Json.Serialization;

namespace SysaVan.Booth.Models;

/// <summary>
/// Base class for AI collection share requests.
/// </summary>
public abstract record DeviceShareAiCollectionRequest(
    string EventId,
    IReadOnlyList<string> MediaIds,
    string ContactMethod)
{
    /// <summary>
    /// Each positional parameter is redeclared as an explicit property set from that parameter, so
    /// the JSON attributes can be put on it.
    /// </summary>
    [JsonPropertyName("eventId")]
    public string EventId { get; init; } = EventId;

    [JsonPropertyName("mediaIds")]
    public IReadOnlyList<string> MediaIds { get; init; } = MediaIds;

    [JsonPropertyName("contactMethod")]
    public string ContactMethod { get; init; } = ContactMethod;
}

/// <summary>
/// Always passes "sms" to the base, so callers cannot choose the contact method.
/// </summary>
public sealed record DeviceShareAiCollectionSmsRequest(
    string EventId,
    IReadOnlyList<string> MediaIds,
    string Phone,
    bool ConsentGiven,
    string ConsentText,
    string? ShareRequestId = null) : DeviceShareAiCollectionRequest(EventId, MediaIds, "sms")
{
    [JsonPropertyName("phone")]
    public string Phone { get; init; } = Phone;

    [JsonPropertyName("consentGiven")]
    public bool ConsentGiven { get; init; } = ConsentGiven;

    [JsonPropertyName("consentText")]
    public string ConsentText { get; init; } = ConsentText;

    /// <summary>
    /// Left out of the JSON when null, which is also the default when no share request id is
    /// passed.
    /// </summary>
    [JsonPropertyName("shareRequestId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ShareRequestId { get; init; } = ShareRequestId;
}

/// <summary>
/// Same fields as the SMS variant, but with an email address in place of a phone number and a
/// contact method of "email".
/// </summary>
public sealed record DeviceShareAiCollectionEmailRequest(
    string EventId,
    IReadOnlyList<string> MediaIds,
    string Email,
    bool ConsentGiven,
    string ConsentText,
    string? ShareRequestId = null) : DeviceShareAiCollectionRequest(EventId, MediaIds, "email")
{
    [JsonPropertyName("email")]
    public string Email { get; init; } = Email;

    [JsonPropertyName("consentGiven")]
    public bool ConsentGiven { get; init; } = ConsentGiven;

    [JsonPropertyName("consentText")]
    public string ConsentText { get; init; } = ConsentText;

    [JsonPropertyName("shareRequestId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ShareRequestId { get; init; } = ShareRequestId;
}

/// <summary>
/// Sends only the base fields, with no contact details or consent, and a contact method of "qr".
/// </summary>
public sealed record DeviceShareAiCollectionQrRequest(
    string EventId,
    IReadOnlyList<string> MediaIds) : DeviceShareAiCollectionRequest(EventId, MediaIds, "qr");

/// <summary>
/// Standalone record, not derived from the base, so its JSON has no contactMethod field.
/// </summary>
public sealed record DeviceShareSmsRequest(
    string EventId,
    IReadOnlyList<string> MediaIds,
    string Phone,
    bool ConsentGiven,
    string ConsentText,
    string? ShareRequestId = null)
{
    [JsonPropertyName("eventId")]
    public string EventId { get; init; } = EventId;

    [JsonPropertyName("mediaIds")]
    public IReadOnlyList<string> MediaIds { get; init; } = MediaIds;

    [JsonPropertyName("phone")]
    public string Phone { get; init; } = Phone;

    [JsonPropertyName("consentGiven")]
    public bool ConsentGiven { get; init; } = ConsentGiven;

    [JsonPropertyName("consentText")]
    public string ConsentText { get; init; } = ConsentText;

    [JsonPropertyName("shareRequestId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ShareRequestId { get; init; } = ShareRequestId;
}
