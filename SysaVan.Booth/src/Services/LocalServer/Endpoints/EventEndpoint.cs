/*
 * Builds the JSON reply describing the active event for a local client. It answers 503 in
 * offline-station mode, when there is no current event or run session, when no manifest can be
 * read, or when bootstrap is unavailable. Otherwise it reads the stored manifest for the current
 * event and copies its fields into an EventResponse. Branding and sticker URIs are built from the
 * first bound address and port at request time. Consent text is filled in from
 * LocalShareConsentDefaults, and the booth id comes from the install id provider.
 */
using System.Linq;
using Microsoft.AspNetCore.Http;
using SysaVan.Booth.Services.EventSession;
using SysaVan.Booth.Services.OfflineStation;
using SysaVan.Booth.Services.Sync;

namespace SysaVan.Booth.Services.LocalServer.Endpoints;

internal static class EventEndpoint
{
    public static async Task<IResult> HandleAsync(
        IEventSessionService session,
        ISyncManifestStore manifestStore,
        IKestrelEndpointInfo endpointInfo,
        IInstallIdProvider installIdProvider,
        IBoothModeStore modeStore,
        CancellationToken ct)
    {
        try
        {
            // Offline-station mode returns the same 503 body as a missing session, so a client
            // cannot tell the two cases apart from the reply.
            if (modeStore.Current == BoothMode.OfflineStation)
            {
                return Results.Json(new ErrorResponse("No active event"), LocalServerJsonOptions.Default, statusCode: 503);
            }

            var eventId = session.CurrentEventId;
            var runSessionId = session.CurrentRunSessionId;
            // Both ids are required: the event id selects the manifest, and the run session id is
            // echoed back in the response.
            if (eventId is null || runSessionId is null)
            {
                return Results.Json(new ErrorResponse("No active event"), LocalServerJsonOptions.Default, statusCode: 503);
            }

            var manifest = await manifestStore.ReadAsync(eventId, ct).ConfigureAwait(false);
            if (manifest is null)
            {
                return Results.Json(new ErrorResponse("Manifest unavailable"), LocalServerJsonOptions.Default, statusCode: 503);
            }

            // Branding asset URIs are host-specific (iPad browses by IP), so they're rewritten at request time
            // using the current bound addresses; the on-disk manifest stays host-agnostic.
            string? logoUri = null;
            string? backgroundUri = null;
            var branding = manifest.Branding;
            // URIs are built only when a port is bound and at least one address exists, and only
            // the first address is used. Otherwise LogoUri and BackgroundUri stay null and
            // branding keeps its stored StandbyUrl.
            if (endpointInfo.BoundPort is int port && endpointInfo.BoundAddresses.Count > 0)
            {
                var host = endpointInfo.BoundAddresses[0].ToString();
                // A URI is produced only for logical names present in the asset list. For example,
                // a manifest with a logo asset and no background asset yields a LogoUri and a null
                // BackgroundUri.
                if (manifest.Assets.Any(a => a.LogicalName == "logo"))
                    logoUri = BrandingUri(host, port, "logo", manifest.Branding.LogoAssetId);
                if (manifest.Assets.Any(a => a.LogicalName == "background"))
                    backgroundUri = BrandingUri(host, port, "background", manifest.Branding.BackgroundAssetId);
                if (manifest.Assets.Any(a => a.LogicalName == "standby"))
                    branding = branding with { StandbyUrl = BrandingUri(host, port, "standby", manifest.Branding.StandbyAssetId) };
            }

            // Decorate the authored guest-edit config with absolute sticker URIs for the station's current
            // manifest revision (the on-disk manifest stays host-agnostic; URIs are rewritten per request).
            var guestEdit = manifest.Branding.GuestEdit;
            if (guestEdit is not null)
            {
                // Unlike the block above, guest edit is decorated even when no address is bound;
                // ForIPad then receives a null host and port.
                var hasAddress = endpointInfo.BoundPort is not null && endpointInfo.BoundAddresses.Count > 0;
                var eventDir = manifestStore.GetEventDirectory(eventId);
                // This starts from the current branding, so a StandbyUrl rewritten above is kept
                // alongside the new GuestEdit.
                branding = branding with
                {
                    GuestEdit = GuestEditStickers.ForIPad(
                        guestEdit,
                        eventDir,
                        hasAddress ? endpointInfo.BoundAddresses[0].ToString() : null,
                        hasAddress ? endpointInfo.BoundPort : null),
                };
            }

            // Coerce consent text per manifest (ConsentText absent → station-authored default).
            var consentText = LocalShareConsentDefaults.CoerceConsentText(manifest.Branding.ConsentText);
            var body = new EventResponse(
                Id: manifest.EventId,
                Name: manifest.Name,
                EventId: manifest.EventId,
                ShortCode: manifest.ShortCode,
                Type: manifest.Type,
                PublicGalleryUrl: manifest.PublicGalleryUrl,
                SharingStationUrl: manifest.SharingStationUrl,
                ConsentText: consentText,
                LogoUri: logoUri,
                BackgroundUri: backgroundUri,
                Branding: branding,
                BoothId: await installIdProvider.GetOrCreateAsync(ct).ConfigureAwait(false),
                RunSessionId: runSessionId);
            return Results.Json(body, LocalServerJsonOptions.Default);
        }
        catch (BootstrapUnavailableException)
        {
            return Results.Json(new ErrorResponse("No active event"), LocalServerJsonOptions.Default, statusCode: 503);
        }
    }

    private static string BrandingUri(string host, int port, string logicalName, string? assetId)
    {
        var baseUri = $"http://{host}:{port}/api/branding/{logicalName}";
        return string.IsNullOrEmpty(assetId) ? baseUri : $"{baseUri}?v={Uri.EscapeDataString(assetId)}";
    }

    /// <summary>
    /// Id and EventId both hold manifest.EventId.
    /// </summary>
    public sealed record EventResponse(
        string Id,
        string Name,
        string EventId,
        string ShortCode,
        string Type,
        string? PublicGalleryUrl,
        string? SharingStationUrl,
        string ConsentText,
        string? LogoUri,
        string? BackgroundUri,
        SysaVan.Booth.Models.SyncBranding Branding,
        string BoothId,
        string RunSessionId);

    /// <summary>
    /// MediaCountEndpoint also uses this for its 503 reply.
    /// </summary>
    public sealed record ErrorResponse(string Error);
}
