using System.Text.Json.Serialization;

namespace SysaVan.Booth.Models;

/// <summary>
/// Lists default to empty arrays, so a reply missing assets or removedMedia yields nothing to
/// process rather than null.
/// </summary>
public sealed record SyncEnvelope
{
    /// <summary>
    /// Null when the reply carries no event, so readers must check before use.
    /// </summary>
    [JsonPropertyName("event")]
    public SyncEvent? Event { get; init; }

    [JsonPropertyName("branding")]
    public SyncBranding Branding { get; init; } = new();

    /// <summary>Overlay asset rows.</summary>
    [JsonPropertyName("assets")]
    public IReadOnlyList<SyncAsset> Assets { get; init; } = Array.Empty<SyncAsset>();

    [JsonPropertyName("syncedAt")]
    public DateTimeOffset SyncedAt { get; init; }

    [JsonPropertyName("trialWatermark")]
    public bool TrialWatermark { get; init; }

    /// <summary>Capture settings for this station; <c>null</c> when not supplied.</summary>
    [JsonPropertyName("capture")]
    public SyncCapture? Capture { get; init; }

    /// <summary>Event shape version; <c>null</c> when not supplied.</summary>
    [JsonPropertyName("eventVersion")]
    public string? EventVersion { get; init; }

    /// <summary>Station-local media the server no longer includes.</summary>
    [JsonPropertyName("removedMedia")]
    public IReadOnlyList<SyncRemovedMedia> RemovedMedia { get; init; } = Array.Empty<SyncRemovedMedia>();
}

/// <summary>
/// One station-local media item to delete, identified by
/// <c>(mediaId, localMediaKey)</c>.
/// </summary>
public sealed record SyncRemovedMedia
{
    /// <summary>
    /// Both keys together identify the item; matching on one alone could delete the wrong local
    /// media.
    /// </summary>
    [JsonPropertyName("mediaId")]
    public string MediaId { get; init; } = string.Empty;

    [JsonPropertyName("localMediaKey")]
    public string LocalMediaKey { get; init; } = string.Empty;
}
