using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services.EventSession;
using SysaVan.Booth.Services.Share;
using SysaVan.Booth.Services.Storage;
using SysaVan.Booth.Services.Sync;
using SysaVan.Booth.Services.Upload;

namespace SysaVan.Booth.Services.LocalServer.Endpoints;

/// <summary>
/// <c>POST /api/share/sms</c> — enqueues an outbox row and lets the share queue drainer
/// finish the work. The guest's browser sees only 202 + queueId.
/// </summary>
internal static class ShareSmsEndpoint
{
    public sealed record ErrorResponse(string Error);

    /// <summary>
    /// Max <c>localMediaKeys</c> per booth-side share.
    /// </summary>
    public const int MaxLocalMediaKeysPerShare = 50;

    public static async Task<IResult> HandleAsync(
        IEventSessionService session,
        ISyncManifestStore manifestStore,
        IShareQueueRepository shareQueue,
        IUploadQueuePublisher publisher,
        IShareRelayWaker shareWaker,
        TimeProvider time,
        LocalShareSmsRequest? request,
        CancellationToken ct)
    {
        string? eventId = session.CurrentEventId;
        if (eventId is null)
            return Results.Json(new ErrorResponse("No active event"), LocalServerJsonOptions.Default, statusCode: 503);

        // Text-sharing flag gate. No manifest yet = no known policy = allow.
        var manifest = await manifestStore.ReadAsync(eventId, ct).ConfigureAwait(false);
        // Only an explicit TextEnabled of false blocks; a null manifest lets the request through
        // before any body validation.
        if (manifest is not null && !manifest.Branding.TextEnabled)
            return Results.Json(new ErrorResponse("share_method_off"), LocalServerJsonOptions.Default, statusCode: 403);

        if (request is null)
            return Results.Json(new ErrorResponse("Missing request body"), LocalServerJsonOptions.Default, statusCode: 400);

        string? keysError = LocalShareValidation.ValidateKeys(request.LocalMediaKeys);
        if (keysError is not null)
            return Results.Json(new ErrorResponse(keysError), LocalServerJsonOptions.Default, statusCode: 400);

        // The normalized E.164 form, not the raw input, is what gets stored in the queue row.
        string? e164 = SharePhone.ToE164(request.Phone);
        if (e164 is null)
            return Results.Json(new ErrorResponse("invalid_phone"), LocalServerJsonOptions.Default, statusCode: 400);

        bool consentGiven = LocalShareConsentDefaults.CoerceConsentGiven(request.ConsentGiven);
        string consentText = LocalShareConsentDefaults.CoerceConsentText(request.ConsentText);

        // Persist the ordered keys array as CSV verbatim.
        string keysCsv = string.Join(",", request.LocalMediaKeys);
        DateTimeOffset now = time.GetUtcNow();
        // The row is written before publishing and waking, so a crash after this point still
        // leaves work for the drainer to pick up.
        long queueId = shareQueue.Enqueue(eventId, ShareQueueType.Sms, e164, keysCsv, consentGiven, consentText, now, false, false);

        // The intent is persisted before the wake so a restart still drains; the wake
        // makes the first attempt immediate.
        publisher.Publish(eventId);
        shareWaker.Wake();
        // 202 means queued, not sent; delivery outcome is tracked by queueId.
        return Results.Json(new LocalShareEnqueueResponse(Queued: true, ShareQueueRowId: queueId), LocalServerJsonOptions.Default, statusCode: 202);
    }
}
