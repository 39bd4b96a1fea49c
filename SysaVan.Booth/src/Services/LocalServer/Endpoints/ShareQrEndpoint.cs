using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services.EventSession;
using SysaVan.Booth.Services.Share;
using SysaVan.Booth.Services.Storage;
using SysaVan.Booth.Services.Sync;
using SysaVan.Booth.Services.Variants;

namespace SysaVan.Booth.Services.LocalServer.Endpoints;

/// <summary>
/// <c>POST /api/share/qr</c> — mints a QR share link for a set of local media keys via
/// <see cref="IDeviceShareApiClient.MintQrShareAsync"/>. Every key must already resolve to a
/// cloud media id; otherwise the request is refused as retryable.
/// </summary>
internal static class ShareQrEndpoint
{
    // Bounded cloud-call budget. The cloud call gets its own token linked to the caller's
    // `ct`; a genuine caller cancel still propagates.
    private static readonly TimeSpan _cloudCallTimeout = TimeSpan.FromSeconds(12);

    public sealed record ErrorResponse(string Error);

    public static async Task<IResult> HandleAsync(
        IEventSessionService session,
        IUploadQueueRepository uploadRepo,
        IVariantMediaRepository variantRepo,
        ISyncManifestStore manifestStore,
        IDeviceShareApiClient shareApi,
        LocalShareQrRequest? request,
        CancellationToken ct)
    {
        // The event is read before the body is checked, so with no active event even a malformed
        // request gets 503 rather than 400.
        string? eventId = session.CurrentEventId;
        if (eventId is null)
            return Results.Json(new ErrorResponse("No active event"), LocalServerJsonOptions.Default, statusCode: 503);

        if (request is null)
            return Results.Json(new ErrorResponse("Missing request body"), LocalServerJsonOptions.Default, statusCode: 400);

        string? keysError = LocalShareValidation.ValidateKeys(request.LocalMediaKeys);
        if (keysError is not null)
            return Results.Json(new ErrorResponse(keysError), LocalServerJsonOptions.Default, statusCode: 400);

        // Resolve every key to its cloud media id — ALL-OR-NOTHING: if any key does not
        // resolve, refuse (retryable) rather than minting a partial set.
        IReadOnlyList<string> orderedKeys = request.LocalMediaKeys;
        // Ids are appended in request order, so the minted share keeps the guest's ordering;
        // unresolved keys leave no gap because the set is refused anyway.
        List<string> cloudMediaIds = new(orderedKeys.Count);
        int resolved = 0;
        foreach (string key in orderedKeys)
        {
            string? cloudMediaId = ShareCloudMediaIdResolver.Resolve(
                uploadRepo,
                variantRepo,
                eventId,
                key);
            if (cloudMediaId is not null)
            {
                cloudMediaIds.Add(cloudMediaId);
                resolved++;
            }
        }

        // `resolved < total` means at least one key is still pending upload, so the whole
        // set waits — `uploads_pending` is retryable.
        if (resolved != orderedKeys.Count)
        {
            // 409 carries resolved and total counts, e.g. 3 of 5 resolved returns
            // ("uploads_pending", 3, 5), so the page can show progress and retry later.
            return Results.Json(
                new LocalShareQrPendingResponse("uploads_pending", resolved, orderedKeys.Count),
                LocalServerJsonOptions.Default,
                statusCode: 409);
        }

        // Read the QR origin from the cached manifest's `publicGalleryUrl` at mint time.
        // A missing manifest or a blank/unparseable host refuses with `cloud_unavailable`
        // instead of guessing a host.
        var manifest = await manifestStore.ReadAsync(eventId, ct).ConfigureAwait(false);
        // Only scheme and authority are kept; any path on publicGalleryUrl is dropped and the
        // short code is appended as the single path segment.
        string? urlOrigin = TryGetUrlOrigin(manifest?.PublicGalleryUrl);
        if (urlOrigin is null)
            return Results.Json(new ErrorResponse("cloud_unavailable"), LocalServerJsonOptions.Default, statusCode: 503);

        ShareSendResult result;
        using (var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            // The timeout cancels only the linked source; the caller's ct stays uncancelled, so
            // the filter below lets a timeout fall through to whatever MintQrShareAsync does with
            // it.
            timeoutCts.CancelAfter(_cloudCallTimeout);
            try
            {
                // A cancellation caused by the 12-second budget does not match the when filter and
                // is not caught here.
                result = await shareApi.MintQrShareAsync(
                    new DeviceShareQrRequest(eventId, cloudMediaIds),
                    timeoutCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // The caller really did cancel (e.g., client disconnected). Let it
                // propagate.
                throw;
            }
        }

        // Permanent and unknown results share the transient 503 body, so the guest sees a single
        // "cloud_unavailable" code whatever the cause.
        return result switch
        {
            ShareSendResult.OkQr ok => Results.Json(
                new LocalShareQrResponse(ok.ShareShortCode, urlOrigin + "/" + ok.ShareShortCode),
                LocalServerJsonOptions.Default,
                statusCode: 200),
            ShareSendResult.Unauthorized => Results.Json(new ErrorResponse("cloud_auth"), LocalServerJsonOptions.Default, statusCode: 502),
            ShareSendResult.SubscriptionLapsed => Results.Json(new ErrorResponse("subscription_lapsed"), LocalServerJsonOptions.Default, statusCode: 503),
            // A timeout failure maps to 504 Gateway Timeout; other transient failures to 503.
            ShareSendResult.TransientFailure tr =>
                (tr.Reason == "timeout")
                    ? Results.StatusCode(StatusCodes.Status504GatewayTimeout)
                    : Results.Json(new ErrorResponse("cloud_unavailable"), LocalServerJsonOptions.Default, statusCode: 503),
            ShareSendResult.PermanentFailure => Results.Json(new ErrorResponse("cloud_unavailable"), LocalServerJsonOptions.Default, statusCode: 503),
            _ => Results.Json(new ErrorResponse("cloud_unavailable"), LocalServerJsonOptions.Default, statusCode: 503),
        };
    }

    /// <summary>
    /// Parses the QR origin (scheme + authority) from the cached manifest's
    /// <c>publicGalleryUrl</c>. Null for a blank or unparseable value so the caller can
    /// refuse rather than send the phone to a guessed host.
    /// </summary>
    internal static string? TryGetUrlOrigin(string? publicGalleryUrl)
    {
        if (string.IsNullOrWhiteSpace(publicGalleryUrl)) return null;
        return Uri.TryCreate(publicGalleryUrl, UriKind.Absolute, out var uri)
            ? uri.GetLeftPart(UriPartial.Authority)
            : null;
    }
}
