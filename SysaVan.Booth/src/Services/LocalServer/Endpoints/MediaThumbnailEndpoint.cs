using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;
using SysaVan.Booth.Services.EventSession;
using SysaVan.Booth.Services.Imaging;
using SysaVan.Booth.Services.Storage;
using SysaVan.Booth.Services.Variants;

namespace SysaVan.Booth.Services.LocalServer.Endpoints;

internal static class MediaThumbnailEndpoint
{
    /// <summary>
    /// Serves a square thumbnail for a media key. Same two-source search as
    /// MediaFileEndpoint: upload queue rows (original thumbnail), then the
    /// variant cache (variant thumbnail). Variants honour the same active-watch
    /// folder scoping as the file route.
    /// </summary>
    public static async Task<IResult> HandleAsync(IEventSessionService session,
        IUploadQueueRepository uploadRepo, IVariantMediaRepository variantRepo,
        IThumbnailGenerator generator, IAppPaths paths,
        HttpContext httpContext, string localMediaKey, CancellationToken ct,
        ITrialWatermarkState? trialWatermark = null,
        ITrialStampService? trialStamps = null)
    {
        var eventId = session.CurrentEventId;
        if (eventId is null)
            return Results.Json(new EventEndpoint.ErrorResponse("No active event"),
                LocalServerJsonOptions.Default, statusCode: StatusCodes.Status503ServiceUnavailable);

        // The cache is built per request from the injected services.
        var cache = new ThumbnailCache(uploadRepo, variantRepo, generator, paths);

        // As in the file route, an upload queue row takes precedence; variants are searched only
        // when no row exists.
        var row = uploadRepo.TryGetByEventAndKey(eventId, localMediaKey);
        string? servedPath;
        if (row is null)
        {
            // The watch folder is passed through possibly null, leaving the variant lookup to
            // decide how an unset folder is handled.
            servedPath = await cache.ForVariantAsync(eventId, session.CurrentWatchFolder,
                localMediaKey, ct).ConfigureAwait(false);
            if (servedPath is null) return Results.NotFound();

            // Variant thumbnails take no trial branch — the original branch
            // below is the only one that may stamp — so they are cached
            // immutable unconditionally.
            httpContext.Response.Headers[HeaderNames.CacheControl] = "public, max-age=86400, immutable";
            return ServeFile(servedPath);
        }

        var watchFolder = session.CurrentWatchFolder;
        // This check sits after the variant branch, so an unset watch folder gives 503 only for
        // originals.
        if (watchFolder is null)
            return Results.Json(new EventEndpoint.ErrorResponse("No active event"),
                LocalServerJsonOptions.Default, statusCode: StatusCodes.Status503ServiceUnavailable);
        servedPath = await cache.ForOriginalAsync(eventId, watchFolder, row, ct).ConfigureAwait(false);
        if (servedPath is null) return Results.NotFound();

        // Trial overlay over the original thumbnail, before the immutable cache
        // headers. When StampThumbnailAsync returns null the thumbnail is
        // served unstamped.
        var cacheControl = "public, max-age=86400, immutable";
        if (trialWatermark?.IsOn == true && trialStamps is not null)
        {
            var stamped = await trialStamps.StampThumbnailAsync(servedPath, ct).ConfigureAwait(false);
            if (stamped is not null)
            {
                servedPath = stamped;
                // A stamped thumbnail must not be cached as immutable, or turning trial mode off
                // would leave the watermark in browser caches.
                cacheControl = "no-cache";
            }
        }

        httpContext.Response.Headers[HeaderNames.CacheControl] = cacheControl;
        return ServeFile(servedPath);
    }

    private static IResult ServeFile(string servedPath)
    {
        var ext = Path.GetExtension(servedPath);
        // Any extension other than .gif is labelled JPEG, so the cache is expected to write only
        // these two formats.
        var contentType = ext.Equals(".gif", StringComparison.OrdinalIgnoreCase)
            ? "image/gif"
            : "image/jpeg";
        return Results.File(servedPath, contentType);
    }
}
