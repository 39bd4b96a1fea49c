/*
 * Holds a JSON body naming one event and a list of media ids.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SysaVan.Booth.Models;

public sealed record DeviceShareQrRequest(
    [property: JsonPropertyName("eventId")] string EventId,
    [property: JsonPropertyName("mediaIds")] IReadOnlyList<string> MediaIds
);
