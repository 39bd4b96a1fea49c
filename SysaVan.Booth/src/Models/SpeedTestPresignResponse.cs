/*
 * Holds a JSON response of URL, key, size in bytes and expiry in seconds, each bound to a fixed
 * camelCase property name.
 */
namespace SysaVan.Booth.Models;

public sealed class SpeedTestPresignResponse
{
    /// <summary>
    /// Url and Key start as empty strings, so JSON lacking them leaves them empty rather than null.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("url")]
    public string Url { get; init; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("key")]
    public string Key { get; init; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("sizeBytes")]
    public int SizeBytes { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("expiresInSec")]
    public int ExpiresInSec { get; init; }
}
