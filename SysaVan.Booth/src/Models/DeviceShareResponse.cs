/*
 * Holds a JSON reply with a success flag, a queued count and log ids.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SysaVan.Booth.Models;

/// <summary>
/// ShareShortCode is optional and defaults to null when not supplied.
/// </summary>
public sealed record DeviceShareResponse(
[property: JsonPropertyName("success")] bool Success,
[property: JsonPropertyName("queued")] int Queued,
[property: JsonPropertyName("logIds")] IReadOnlyList<string> LogIds,
[property: JsonPropertyName("shareShortCode")] string? ShareShortCode = null
);
