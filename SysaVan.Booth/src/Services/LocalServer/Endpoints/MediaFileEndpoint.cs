using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;
using SysaVan.Booth.Services.EventSession;
using SysaVan.Booth.Services.Imaging;
using SysaVan.Booth.Services.Storage;
using SysaVan.Booth.Services.Variants;

namespace SysaVan.Booth.Services.LocalServer.Endpoints;

internal static class MediaFileEndpoint
{
    /// <summary>
    /// Locates the file on disk for a media key and returns it as a content
    /// response. Two searches in order: upload queue rows (originals) under
    /// the active event + watch folder, then the long-lived variant cache
    /// (transformed outputs) for parents that belong to the active watch
    /// folder. The watch-folder scope blocks cross-station cache fishing on
    /// shared event ids.
    /// </summary>
    public static async Task<IResult> HandleAsync(IEventSessionService session,
        IUploadQueueRepository uploadRepo, IVariantMediaRepository variantRepo,
        HttpContext httpContext, string localMediaKey,
        ITrialWatermarkState? trialWatermark = null,
        ITrialStampService? trialStamps = null,
        CancellationToken ct = default)
    {
        // Every lookup is keyed by the active event id, so with no event there is nothing to
        // search and the station answers 503 rather than 404.
        var eventId = session.CurrentEventId;
        if (eventId is null)
            return Results.Json(new EventEndpoint.ErrorResponse("No active event"),
                LocalServerJsonOptions.Default, statusCode: StatusCodes.Status503ServiceUnavailable);

        // Originals are tried first; only a miss in the upload queue falls through to the variant
        // cache, so a key present in both always serves the original.
        var row = uploadRepo.TryGetByEventAndKey(eventId, localMediaKey);
        if (row is null)
            return ServeVariant(variantRepo, httpContext, eventId, session.CurrentWatchFolder, localMediaKey);

        // The watch folder is checked only after a row is found, because the variant path does its
        // own null check and returns 404 instead of 503.
        var watchFolder = session.CurrentWatchFolder;
        if (watchFolder is null)
            return Results.Json(new EventEndpoint.ErrorResponse("No active event"),
                LocalServerJsonOptions.Default, statusCode: StatusCodes.Status503ServiceUnavailable);
        // Re-root the stored FilePath under the active watch folder. Imported
        // event rows can carry a different machine's absolute path; serving
        // that verbatim would leak files the user never intended.
        var safePath = SafePathResolver.ResolveStoredAbsoluteWithinRoot(watchFolder, row.FilePath);
        // A stored path that cannot be re-rooted under the watch folder is answered like a missing
        // file, so the response does not reveal that the row exists.
        if (safePath is null) return Results.NotFound();
        if (!File.Exists(safePath)) return Results.NotFound();

        // Trial mode: serve the watermarked copy. When GetOrCreateAsync returns
        // null, the original cache headers below stay in force.
        if (trialWatermark?.IsOn == true && trialStamps is not null)
        {
            var stamped = await trialStamps.GetOrCreateAsync(eventId, localMediaKey, safePath, row.ContentType, ct).ConfigureAwait(false);
            if (stamped is not null)
            {
                // The stamped copy is marked no-cache so that a browser does not keep the trial
                // output as if it were the immutable original.
                httpContext.Response.Headers[HeaderNames.CacheControl] = "no-cache";
                return Results.File(stamped.Path, stamped.ContentType, enableRangeProcessing: true);
            }
        }

        // Originals are cached for one year (31536000 seconds) as immutable, so repeat downloads
        // skip revalidation.
        httpContext.Response.Headers[HeaderNames.CacheControl] = "public, max-age=31536000, immutable";
        return Results.File(safePath, row.ContentType, enableRangeProcessing: true);
    }

    private static IResult ServeVariant(IVariantMediaRepository variantRepo,
        HttpContext httpContext, string eventId, string? watchFolder, string localMediaKey)
    {
        // A missing variant and a missing watch folder both give 404 here, unlike the 503 on the
        // original path.
        var variant = variantRepo.TryGetByKey(eventId, localMediaKey);
        if (variant is null || watchFolder is null)
            return Results.NotFound();

        // Verify the parent is in this watch folder before serving. Without
        // this, a key match across event_ids would let a kiosk switch over the
        // active event and pull the previous station's transformed outputs.
        if (!variantRepo.IsParentInWatchFolder(eventId, variant.ParentMediaId, watchFolder))
            return Results.NotFound();

        // The row can outlive its cache file, so a vanished file is reported as 404 rather than
        // thrown.
        if (!File.Exists(variant.CachePath)) return Results.NotFound();

        // Variant cache entries are treated as immutable for the lifetime of
        // the cache entry. Cache-Control immutable lets browsers and any
        // upstream cache serve repeats without a revalidation round-trip.
        httpContext.Response.Headers[HeaderNames.CacheControl] = "public, max-age=31536000, immutable";
        return Results.File(variant.CachePath, variant.ContentType, enableRangeProcessing: true);
    }
}
