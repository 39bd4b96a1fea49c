/*
 * Holds a JSON body pairing an event and its media ids with an email address, a consent flag and
 * the consent wording.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SysaVan.Booth.Models;

/// <summary>
/// ShareRequestId defaults to null, and a null value is left out of the serialized JSON.
/// </summary>
public sealed record DeviceShareEmailRequest(
[property: JsonPropertyName("eventId")] string EventId,
[property: JsonPropertyName("mediaIds")] IReadOnlyList<string> MediaIds,
[property: JsonPropertyName("email")] string Email,
[property: JsonPropertyName("consentGiven")] bool ConsentGiven,
[property: JsonPropertyName("consentText")] string ConsentText,
[property: JsonPropertyName("shareRequestId")] [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
string? ShareRequestId = null
);
