using System.IO;
using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;
using SysaVan.Booth.Services.EventSession;
using SysaVan.Booth.Services.Sync;

namespace SysaVan.Booth.Services.LocalServer.Endpoints;

// Serves the synced photo stickers read-only from the event bundle
// (`stickers/{fileName}`). 404 when the id isn't known or the file is missing.
internal static class StickerEndpoint
{
    public static IResult Handle(
        IEventSessionService session,
        ISyncManifestStore manifestStore,
        HttpContext httpContext,
        string id)
    {
        // Until an event is bound there is nothing to serve — 503
        // "not available" rather than a 404.
        var eventId = session.CurrentEventId;
        // 503 tells the phone to retry later, while 404 means the sticker itself is unknown.
        if (eventId is null)
        {
            return Results.Json(
                new EventEndpoint.ErrorResponse("No active event"),
                LocalServerJsonOptions.Default,
                statusCode: StatusCodes.Status503ServiceUnavailable);
        }
        var eventDir = manifestStore.GetEventDirectory(eventId);
        // The id came off the wire: FileName maps it to a known sticker file
        // name (null when unknown), and ResolveWithinRoot keeps the resolved
        // path inside the event folder.
        var fileName = GuestEditStickers.FileName(id);
        // An id with no known file name skips path resolution entirely and falls through to the
        // 404.
        var resolved = fileName is null
            ? null
            : SafePathResolver.ResolveWithinRoot(eventDir, $"stickers/{fileName}");

        // A path that would escape the event folder resolves to null and is answered with the same
        // 404 as a missing file.
        if (resolved is null || !File.Exists(resolved))
        {
            return Results.Json(
                new EventEndpoint.ErrorResponse("Sticker not found"),
                LocalServerJsonOptions.Default,
                statusCode: StatusCodes.Status404NotFound);
        }

        // Cached for one day (86400 s) and marked immutable, so a sticker file must not change
        // content under the same id.
        httpContext.Response.Headers[HeaderNames.CacheControl] =
            "public, max-age=86400, immutable";
        return Results.File(resolved, contentType: "image/png");
    }
}
