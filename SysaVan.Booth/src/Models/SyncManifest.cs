using System.Text.Json.Serialization;

namespace SysaVan.Booth.Models;

/// <summary>
/// The saved copy of an event's last sync, written by the sync service as
/// <c>sync/events/&lt;id&gt;/manifest.json</c> and read back when the booth runs the event.
/// </summary>
public sealed record SyncManifest
{
    [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; init; }
    [JsonPropertyName("eventId")] public string EventId { get; init; } = string.Empty;
    [JsonPropertyName("shortCode")] public string ShortCode { get; init; } = string.Empty;
    [JsonPropertyName("name")] public string Name { get; init; } = string.Empty;
    [JsonPropertyName("type")] public string Type { get; init; } = "share";
    [JsonPropertyName("startDate")] public DateTimeOffset StartDate { get; init; }
    [JsonPropertyName("endDate")] public DateTimeOffset EndDate { get; init; }
    [JsonPropertyName("publicGalleryUrl")] public string PublicGalleryUrl { get; init; } = string.Empty;
    [JsonPropertyName("sharingStationUrl")] public string SharingStationUrl { get; init; } = string.Empty;
    [JsonPropertyName("branding")] public SyncBranding Branding { get; init; } = new();
    [JsonPropertyName("assets")] public IReadOnlyList<SyncManifestAsset> Assets { get; init; } = Array.Empty<SyncManifestAsset>();
    [JsonPropertyName("syncedAt")] public DateTimeOffset SyncedAt { get; init; }
    [JsonPropertyName("capture")] public SyncCapture? Capture { get; init; }
    [JsonPropertyName("eventVersion")] public string? EventVersion { get; init; }
}

/// <summary>An asset staged into the event folder, by its path relative to that folder.</summary>
public sealed record SyncManifestAsset
{
    [JsonPropertyName("logicalName")] public string LogicalName { get; init; } = string.Empty;
    [JsonPropertyName("relativePath")] public string RelativePath { get; init; } = string.Empty;
    [JsonPropertyName("contentType")] public string? ContentType { get; init; }
}

/// <summary>An overlay asset row of the sync reply: what it is, and where to download it.</summary>
public sealed record SyncAsset
{
    [JsonPropertyName("logicalName")] public string LogicalName { get; init; } = string.Empty;
    [JsonPropertyName("contentType")] public string? ContentType { get; init; }
    [JsonPropertyName("url")] public string Url { get; init; } = string.Empty;
}

/// <summary>Guest edit settings of the event's branding.</summary>
public sealed record SyncGuestEdit
{
    [JsonPropertyName("enabled")] public bool Enabled { get; init; }
    [JsonPropertyName("customStickers")] public IReadOnlyList<SyncGuestEditSticker> CustomStickers { get; init; } = Array.Empty<SyncGuestEditSticker>();
}

/// <summary>An event's own sticker: its UUID and where to download (or, for an iPad, fetch) it.</summary>
public sealed record SyncGuestEditSticker
{
    [JsonPropertyName("id")] public string Id { get; init; } = string.Empty;
    [JsonPropertyName("url")] public string Url { get; init; } = string.Empty;
}
