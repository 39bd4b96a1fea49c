using SysaVan.Booth.Services.Sync;

namespace SysaVan.Booth.Models;

/// <summary>
/// Outcome of checking which events are active for this booth. Mirrors the other
/// list-fetcher result types: a discriminated union the UI switches on, so each failure mode
/// gets its own user-facing message.
/// </summary>
public abstract record DeviceEventsResult
{
    /// <summary>active events currently enabled in the server's transfer schedule — offer each as an upload target</summary>
    public sealed record Ok(IReadOnlyList<EventSummary> Events) : DeviceEventsResult;

    /// <summary>booth API key rejected — login changed or the account was deleted</summary>
    public sealed record Unauthorized : DeviceEventsResult;

    /// <summary>the owning account's subscription lapsed — `GetActiveEvents` refuses with SubscriptionRequired</summary>
    public sealed record SubscriptionRequired : DeviceEventsResult;

    /// <summary>reachable but unexpected response</summary>
    public sealed record ServerError(int StatusCode) : DeviceEventsResult;

    /// <summary>
    /// No usable response came back at all. The kind lets the UI tell apart the different transport
    /// failures it gets.
    /// </summary>
    public sealed record NetworkError(NetworkErrorKind Kind) : DeviceEventsResult;
}

/// <summary>
/// Wire shape returned by the confirm handler's `devices[].events[]` array. Keys
/// match the renderer's OnlineDeviceEventsResponse / OnlineDeviceEvent so the
/// renderer's `parseEventsResponse` reads these objects unchanged after the
/// `eventId` → `id` normalization in `event_actions.rs`.
/// </summary>
public sealed class DeviceEventsResponse
{
    /// <summary>
    /// Becomes an empty list, never null, when the response has no "events" key.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("events")]
    public List<DeviceEventDto> Events { get; init; } = new();
}

public sealed class DeviceEventDto
{
    /// <summary>
    /// Empty when the server omits the id, so callers cannot rely on it being present.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("id")]
    public string Id { get; init; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("name")]
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Kept as the raw wire string and not parsed here. Empty when it is missing.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("eventDate")]
    public string EventDate { get; init; } = string.Empty;

    /// <summary>"prints" | "share" | "mixed" — renderer uses this for transfer-mode defaults.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("type")]
    public string Type { get; init; } = "share";

    /// <summary>
    /// Null when the key is absent or null, and it stays out of equality because this is a class,
    /// not a record.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("lastSyncedAt")]
    public string? LastSyncedAt { get; init; }
}
