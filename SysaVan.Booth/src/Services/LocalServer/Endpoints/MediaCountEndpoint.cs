/*
 * Reports how many media tiles an iPad can browse for the active event. It answers 503 unless both
 * an event and a watch folder are current. The station feed read from the manifest store decides
 * whether originals, variants or both are counted. Variants count only the latest one per parent
 * within the watch folder.
 */
using Microsoft.AspNetCore.Http;
using SysaVan.Booth.Services.Capture;
using SysaVan.Booth.Services.EventSession;
using SysaVan.Booth.Services.Storage;
using SysaVan.Booth.Services.Sync;
using SysaVan.Booth.Services.Variants;

namespace SysaVan.Booth.Services.LocalServer.Endpoints;

internal static class MediaCountEndpoint
{
    public static async Task<IResult> HandleAsync(
        IEventSessionService session,
        IUploadQueueRepository uploadRepo,
        IVariantMediaRepository variantRepo,
        ISyncManifestStore manifestStore,
        CancellationToken ct)
    {
        var eventId = session.CurrentEventId;
        var watchFolder = session.CurrentWatchFolder;

        if (eventId is null || watchFolder is null)
            return Results.Json(new EventEndpoint.ErrorResponse("No active event"), LocalServerJsonOptions.Default, statusCode: 503);

        var feed = await StationFeed.ReadAsync(manifestStore, eventId, ct).ConfigureAwait(false);
        // A kind the feed does not list contributes 0 rather than its stored count.
        var originalsCount = feed.ListsOriginals ? feed.CountOriginals(uploadRepo, eventId, watchFolder) : 0;
        // Variants — match gallery/source-picker visibility (watch-folder scoped) so the
        // iPad's reported count equals the number of tiles it can actually browse.
        var variantsCount = feed.ListsVariants ? variantRepo.ListLatestPerParentByEventScopedToWatchFolder(eventId, watchFolder).Count : 0;
        // For example, if the feed lists only originals and there are 12 originals and 5 variants,
        // the reply is Count 12.
        return Results.Json(new MediaCountResponse(originalsCount + variantsCount), LocalServerJsonOptions.Default);
    }

    public sealed record MediaCountResponse(int Count);
}
