namespace SysaVan.Booth.Services.Variants;

/// <summary>A cached AI variant of a captured photo (a variant_media row).</summary>
public sealed record VariantMediaRow(
    string LocalMediaKey,
    string MediaId,
    string ParentMediaId,
    string EventId,
    string VariantType,
    string FileName,
    string ContentType,
    int Width,
    int Height,
    string CachePath,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    string? PrintSourceUrl);
