namespace SysaVan.Booth.Services.Variants;

/// <summary>The variant_media rows and the per-event poll cursor (VariantMediaRepository).</summary>
public interface IVariantMediaRepository
{
    bool Upsert(string localMediaKey, string mediaId, string parentMediaId, string eventId, string variantType,
        string fileName, string contentType, int width, int height, string cachePath, DateTimeOffset now,
        string? printSourceUrl = null);
    VariantMediaRow? TryGetByKey(string eventId, string localMediaKey);
    IReadOnlyList<VariantMediaRow> ListLatestPerParentByEvent(string eventId);
    IReadOnlyList<VariantMediaRow> ListLatestPerParentByEventScopedToWatchFolder(string eventId, string watchFolder);
    IReadOnlyList<VariantMediaRow> ListLatestPerParentUnprintedInWatchFolder(string eventId, string watchFolder);
    bool IsParentInWatchFolder(string eventId, string parentMediaId, string watchFolder);
    string? GetCursor(string eventId);
    void SetCursor(string eventId, string? cursor, DateTimeOffset now);
}
