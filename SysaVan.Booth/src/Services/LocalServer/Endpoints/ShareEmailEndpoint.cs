using Microsoft.AspNetCore.Http;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services.EventSession;
using SysaVan.Booth.Services.Share;
using SysaVan.Booth.Services.Storage;
using SysaVan.Booth.Services.Sync;
using SysaVan.Booth.Services.Upload;

namespace SysaVan.Booth.Services.LocalServer.Endpoints;

/// <summary>
/// <c>POST /local/v1/share-email</c>: queue an email relay for the current event.
/// </summary>
internal static class ShareEmailEndpoint
{
    /// <summary>
    /// Loose sanity ceiling on the recipient address. Real validation is the backend's
    /// job; this only stops an obviously-not-an-address string from filling the queue.
    /// </summary>
    public const int MaxEmailLength = 256;

    /// <summary>Handles <c>POST /local/v1/share-email</c>: enqueue an email share and publish relay work.</summary>
    public static async Task<IResult> HandleAsync(
        IEventSessionService session,
        ISyncManifestStore manifestStore,
        IShareQueueRepository shareQueue,
        IUploadQueuePublisher publisher,
        IShareRelayWaker shareWaker,
        TimeProvider time,
        LocalShareEmailRequest? request,
        CancellationToken ct)
    {
        var eventId = session.CurrentEventId;
        if (eventId is null)
        {
            return Results.Json(new ErrorResponse("No active event"), LocalServerJsonOptions.Default, statusCode: StatusCodes.Status503ServiceUnavailable);
        }

        var manifest = await manifestStore.ReadAsync(eventId, ct).ConfigureAwait(false);
        // Unlike printing, a missing manifest doesn't block email; only a manifest that turns
        // email off does.
        if (manifest is not null && !manifest.Branding.EmailEnabled)
        {
            return Results.Json(new ErrorResponse("share_method_off"), LocalServerJsonOptions.Default, statusCode: StatusCodes.Status403Forbidden);
        }

        if (request is null)
        {
            return Results.Json(new ErrorResponse("Missing request body"), LocalServerJsonOptions.Default, statusCode: StatusCodes.Status400BadRequest);
        }

        var keysError = LocalShareValidation.ValidateKeys(request.LocalMediaKeys);
        if (keysError is not null)
        {
            return Results.Json(new ErrorResponse(keysError), LocalServerJsonOptions.Default, statusCode: StatusCodes.Status400BadRequest);
        }

        // Length is checked on the untrimmed address, so surrounding spaces count toward the 256;
        // whitespace-only is refused.
        if (string.IsNullOrWhiteSpace(request.Email) || request.Email.Length > MaxEmailLength)
        {
            return Results.Json(new ErrorResponse("Invalid email"), LocalServerJsonOptions.Default, statusCode: StatusCodes.Status400BadRequest);
        }

        // Consent and its text are coerced to defaults rather than rejected, so a request without
        // them is still queued.
        var consent = LocalShareConsentDefaults.CoerceConsentGiven(request.ConsentGiven);
        var consentText = LocalShareConsentDefaults.CoerceConsentText(request.ConsentText);

        var now = time.GetUtcNow();
        // Keys are stored as one comma-joined string, which assumes validated keys contain no
        // comma.
        var joined = string.Join(',', request.LocalMediaKeys);

        // The address is trimmed only when stored, after the length check.
        var rowId = shareQueue.Enqueue(
            eventId, ShareQueueType.Email, request.Email.Trim(), joined, consent, consentText, now, false, false);

        // Publishing wakes upload work so the media the email links to can be sent before the
        // relay needs it.
        publisher.Publish(eventId);
        shareWaker.Wake(); // get the relay moving now, not at the next natural wake-up
        return Results.Json(new LocalShareEnqueueResponse(true, rowId), LocalServerJsonOptions.Default, statusCode: StatusCodes.Status202Accepted);
    }

    /// <summary>JSON body for a rejected request on this endpoint.</summary>
    public sealed record ErrorResponse(string Error);
}
