/*
 * Builds one page of the active event's gallery as JSON. The start and end query values are
 * clamped against a configurable page cap. The station feed's visibility then picks the source:
 * variants only, originals and variants merged, or originals only. Each row is mapped to a
 * MediaSummary, and the response reports the page bounds plus the total across the whole chosen
 * source.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using SysaVan.Booth.Services.Capture;
using SysaVan.Booth.Services.EventSession;
using SysaVan.Booth.Services.Storage;
using SysaVan.Booth.Services.Sync;
using SysaVan.Booth.Services.Variants;

namespace SysaVan.Booth.Services.LocalServer.Endpoints;

internal static class MediaListEndpoint
{
    public const int DefaultMaxTake = 100;

    public static async Task<IResult> HandleAsync(IEventSessionService session,
        IUploadQueueRepository uploadRepo, IVariantMediaRepository variantRepo,
        ISyncManifestStore manifestStore,
        IConfiguration config,
        int? start, int? end, CancellationToken ct)
    {
        var eventId = session.CurrentEventId;
        var watchFolder = session.CurrentWatchFolder;
        if (eventId is null || watchFolder is null)
            return Results.Json(new EventEndpoint.ErrorResponse("No active event"),
                LocalServerJsonOptions.Default, statusCode: StatusCodes.Status503ServiceUnavailable);

        // A missing setting or a value below 1 both fall back to 100.
        var maxTake = config.GetValue<int?>("LocalServer:MediaListMaxTake") ?? DefaultMaxTake;
        if (maxTake < 1) maxTake = DefaultMaxTake;

        // Example with a cap of 100: no start or end gives s=0, e=100, take=100. start=50 and
        // end=20 gives e=51, so take=1. start=0 and end=500 gives take=100, because the cap wins.
        var s = start ?? 0;
        var e = end ?? s + maxTake;
        if (s < 0) s = 0;
        if (e <= s) e = s + 1;

        var take = Math.Min(e - s, maxTake);

        // Drive the gallery from the sync manifest: 'transformed_only' serves
        // variants only unless the feed lists originals; in that case, and for
        // 'originals_and_transformed', originals and variants are interleaved
        // newest first. Any other visibility lists originals only.
        var feed = await StationFeed.ReadAsync(manifestStore, eventId, ct).ConfigureAwait(false);

        MediaSummary[] items;
        int total;
        switch (feed.Visibility)
        {
            // The when guard makes this label match first. A transformed_only feed that does list
            // originals falls through to the merged case below.
            case "transformed_only" when !feed.ListsOriginals:
                // Transformed-only feed that lists no originals: only variants
                // are served, so originals stay hidden from the end-user gallery.
                var transformedOnly = variantRepo.ListLatestPerParentByEventScopedToWatchFolder(eventId, watchFolder);
                total = transformedOnly.Count;
                items = transformedOnly.Skip(s).Take(take).Select(MediaSummary.FromVariant).ToArray();
                break;
            case "transformed_only":
            case "originals_and_transformed":
                // Passing the full original count as the take loads every original. The merge must
                // sort the whole set by CreatedAt before Skip/Take can page it, so this case reads
                // everything for every request.
                var originalsPage = feed.ListOriginals(uploadRepo, eventId, watchFolder, 0, feed.CountOriginals(uploadRepo, eventId, watchFolder));
                var variants = variantRepo.ListLatestPerParentByEventScopedToWatchFolder(eventId, watchFolder);
                var merged = originalsPage.Select(MediaSummary.From).Concat(variants.Select(MediaSummary.FromVariant))
                    .OrderByDescending(m => m.CreatedAt).ToArray();
                total = merged.Length;
                items = merged.Skip(s).Take(take).ToArray();
                break;
            default:
                // Here paging is pushed to the feed, so only take rows are read. The total needs
                // its own count query because the page alone cannot supply it.
                var orig = feed.ListOriginals(uploadRepo, eventId, watchFolder, s, take);
                total = feed.CountOriginals(uploadRepo, eventId, watchFolder);
                items = orig.Select(MediaSummary.From).ToArray();
                break;
        }

        // End is s plus the number of items actually returned. When the page runs past the total
        // it is smaller than the requested end: s=90 with total 95 gives End=95.
        var body = new MediaListResponse(items, s, s + items.Length, total);
        return Results.Json(body, LocalServerJsonOptions.Default);
    }

    public sealed record MediaListResponse(
        IReadOnlyList<MediaSummary> Items,
        int Start,
        int End,
        int Total);
}

public sealed record MediaSummary(
    string LocalMediaKey,
    string ContentType,
    long FileSizeBytes,
    DateTimeOffset CreatedAt,
    string Status,
    int Width,
    int Height,
    string? Blurhash)
{
    public static MediaSummary From(UploadQueueRow row)
    {
        // An unrecognised status throws instead of mapping to a default, so a single bad row fails
        // the whole list response.
        var status = row.Status switch
        {
            UploadQueueStatus.Queued => "queued",
            UploadQueueStatus.Uploading => "uploading",
            UploadQueueStatus.Succeeded => "succeeded",
            UploadQueueStatus.Failed => "failed",
            _ => throw new InvalidOperationException($"Unknown UploadQueueStatus '{row.Status}'")
        };
        return new MediaSummary(row.LocalMediaKey, row.ContentType, row.FileSizeBytes,
            row.CreatedAt, status, row.Width, row.Height, row.Blurhash);
    }

    /// <summary>
    /// Variants carry no file size or blurhash; emit zero / null so the
    /// gallery still renders.
    /// </summary>
    public static MediaSummary FromVariant(VariantMediaRow variant) => new(
        LocalMediaKey: variant.LocalMediaKey,
        ContentType: variant.ContentType,
        FileSizeBytes: 0,
        CreatedAt: variant.CreatedAt,
        Status: "succeeded",
        Width: variant.Width,
        Height: variant.Height,
        Blurhash: null);
}
