using System.Text.Json.Serialization;

namespace SysaVan.Booth.Models;

/// <summary>Wire body of the station login request.</summary>
public sealed record StationLoginRequest(
    [property: JsonPropertyName("pin")] string Pin);

/// <summary>Wire reply of a successful station login: the station token.</summary>
public sealed record StationLoginResponse(
    [property: JsonPropertyName("token")] string Token);
