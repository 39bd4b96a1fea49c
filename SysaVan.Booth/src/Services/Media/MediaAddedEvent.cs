/*
 * Immutable record describing one media item added to an event: file, size, content type,
 * dimensions and blurhash.
 */
namespace SysaVan.Booth.Services.Media;

public sealed record MediaAddedEvent(
    string EventId,
    string LocalMediaKey,
    string FilePath,
    long FileSizeBytes,
    string ContentType,
    DateTimeOffset Timestamp,
    int Width,
    int Height,
    string Blurhash,
    string? CaptureKind = null,
    string? AiStyle = null);
