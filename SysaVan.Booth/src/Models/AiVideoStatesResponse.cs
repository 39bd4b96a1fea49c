/*
 * Models the JSON response that lists media items with their state strings, and maps those strings
 * to AiVideoState values.
 */
using System.Text.Json.Serialization;

namespace SysaVan.Booth.Models;

public sealed record AiVideoStatesResponse
{
    [JsonPropertyName("states")]
    public IReadOnlyList<AiVideoStateDto> States { get; init; }
}

public sealed record AiVideoStateDto
{
    [JsonPropertyName("mediaId")]
    public string MediaId { get; init; }

    [JsonPropertyName("state")]
    public string State { get; init; }
}

public static class AiVideoStateWire
{
    public const string Making = "making";
    public const string Ready = "ready";
    public const string Failed = "failed";

    /// <summary>
    /// Matching is exact and case-sensitive, so any other string, such as "Ready", gives null
    /// rather than throwing.
    /// </summary>
    public static AiVideoState? FromWire(string wire) => wire switch
    {
        Making => AiVideoState.Making,
        Ready => AiVideoState.Ready,
        Failed => AiVideoState.Failed,
        _ => null,
    };
}
