using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services.EventSession;
using SysaVan.Booth.Services.Sync;

namespace SysaVan.Booth.Services.LocalServer.Endpoints;

/// <summary>
/// Serves a cached event branding asset by its stable logical name, resolved
/// through the cached sync manifest.
/// </summary>
internal static class BrandingAssetEndpoint
{
    /// <summary>
    /// Returns 503 while no event or manifest is available, and 404 when the name or its file can't
    /// be resolved.
    /// </summary>
    public static async Task<IResult> HandleAsync(
        IEventSessionService session,
        ISyncManifestStore manifestStore,
        HttpContext httpContext,
        string logicalName,
        CancellationToken ct)
    {
        string? eventId = session.CurrentEventId;
        if (eventId is null)
            return Results.Json(new EventEndpoint.ErrorResponse("No active event"), LocalServerJsonOptions.Default, statusCode: StatusCodes.Status503ServiceUnavailable);

        SyncManifest? manifest = await manifestStore.ReadAsync(eventId, ct).ConfigureAwait(false);
        if (manifest is null)
            return Results.Json(new EventEndpoint.ErrorResponse("Manifest unavailable"), LocalServerJsonOptions.Default, statusCode: StatusCodes.Status503ServiceUnavailable);

        // Ordinal, case-sensitive match; if the manifest lists a name twice, the first entry wins.
        SyncManifestAsset? asset = manifest.Assets.FirstOrDefault(a => a.LogicalName == logicalName);
        if (asset is null)
            return Results.Json(new EventEndpoint.ErrorResponse("Asset not found"), LocalServerJsonOptions.Default, statusCode: StatusCodes.Status404NotFound);

        // Resolve the manifest's relative path against the event directory with the
        // boundary check so a tampered path can never escape it.
        string eventDir = manifestStore.GetEventDirectory(eventId);
        string? path = SafePathResolver.ResolveWithinRoot(eventDir, asset.RelativePath);
        // A path that escapes the event directory, or a file missing from disk, gives the same 404
        // as an unknown name.
        if (path is null || !File.Exists(path))
            return Results.Json(new EventEndpoint.ErrorResponse("Asset not found"), LocalServerJsonOptions.Default, statusCode: StatusCodes.Status404NotFound);

        // One day (86400 seconds) and immutable, so clients won't revalidate; content served under
        // a name must not change within that window.
        httpContext.Response.Headers[HeaderNames.CacheControl] = "public, max-age=86400, immutable";
        // Range processing lets clients resume or request partial content of larger images.
        return Results.File(path, asset.ContentType, enableRangeProcessing: true);
    }
}
