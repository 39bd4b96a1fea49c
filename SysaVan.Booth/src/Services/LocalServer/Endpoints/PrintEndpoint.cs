using Microsoft.AspNetCore.Http;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services.EventSession;
using SysaVan.Booth.Services.LocalMediaKey;
using SysaVan.Booth.Services.Print;
using SysaVan.Booth.Services.Storage;
using SysaVan.Booth.Services.Sync;
using SysaVan.Booth.Services.Variants;

namespace SysaVan.Booth.Services.LocalServer.Endpoints;

/// <summary>
/// <c>POST /local/v1/print</c>: queue a print job on the booth's own printer(s) for the
/// current event. Uses the same enqueue path as the booth's automatic print; only the
/// trigger differs.
/// </summary>
internal static class PrintEndpoint
{
    /// <summary>
    /// Sanity ceiling on copies per request — above it is a client bug or abuse. (The
    /// event's remaining budget clamps the rest.)
    /// </summary>
    public const int MaxCopiesPerJob = 50;

    /// <summary>
    /// <see cref="SyncCapture.Printing"/>'s <c>stationPrints</c> switch: <c>false</c> means
    /// the sharing station may not print for this event. An event without capture settings
    /// allows it.
    /// </summary>
    internal static bool StationMayPrint(SyncManifest manifest) =>
        manifest.Capture is not { } capture || capture.Printing.StationPrints;

    /// <summary>Handles <c>POST /local/v1/print</c>: enqueue <see cref="PrintRequestEnqueuer"/> rows and wake the worker.</summary>
    public static async Task<IResult> HandleAsync(
        IEventSessionService session,
        ISyncManifestStore manifestStore,
        IPrinterConfigRepository printerConfigs,
        IPrintQueueRepository printQueue,
        IUploadQueueRepository uploadRepo,
        IVariantMediaRepository variantRepo,
        ISettingsStore settingsStore,
        IPrintWorkerWaker printWaker,
        ISpoolerGateway spooler,
        TimeProvider time,
        IEventPrintBudget budget,
        LocalSharePrintRequest? request,
        CancellationToken ct)
    {
        // The event id is read once and used for every later lookup and the enqueue, so a switch
        // of event mid-request can't split the work across two events.
        var eventId = session.CurrentEventId;
        if (eventId is null)
        {
            return Error("No active event", StatusCodes.Status503ServiceUnavailable);
        }

        // A missing manifest is treated as printing off, unlike the email endpoint, which lets a
        // missing manifest through.
        var manifest = await manifestStore.ReadAsync(eventId, ct).ConfigureAwait(false);
        if (manifest is null || !manifest.Branding.PrintEnabled)
        {
            return Error("Printing is not enabled for this event", StatusCodes.Status403Forbidden);
        }

        // The venue's station switch: when off, the sharing station never prints.
        if (!StationMayPrint(manifest))
        {
            return Error("Printing at the sharing station is off for this event", StatusCodes.Status403Forbidden);
        }

        // Configs are the session's chosen ids narrowed to the enabled ones; an empty result means
        // no printer can take the job, so nothing is queued.
        var configs = PrintRunSelection.EffectiveConfigs(
            session.CurrentPrintConfigIds,
            printerConfigs.ListEnabled());
        if (configs.Count == 0)
        {
            return Error("No printer is configured for this event", StatusCodes.Status403Forbidden);
        }

        if (request is null)
        {
            return Error("Missing request body", StatusCodes.Status400BadRequest);
        }

        var keysError = LocalShareValidation.ValidateKeys(request.LocalMediaKeys);
        if (keysError is not null)
        {
            return Error(keysError, StatusCodes.Status400BadRequest);
        }

        // Copies must lie in 1..50; zero, negatives and anything above the ceiling are rejected
        // before settings are loaded.
        if (request.Copies < 1 || request.Copies > MaxCopiesPerJob)
        {
            return Error("Invalid copies", StatusCodes.Status400BadRequest);
        }

        var settings = await settingsStore.LoadAsync(ct).ConfigureAwait(false);
        // maxPrintsPerGuest caps the copies of one request.
        if (settings.Print.MaxPrintsPerGuest is { } perGuest && request.Copies > perGuest)
        {
            return Error("copies exceeds maxPrintsPerGuest", StatusCodes.Status422UnprocessableEntity);
        }

        var enqueuer = new PrintRequestEnqueuer(
            printQueue, uploadRepo, variantRepo, spooler, printWaker, time, budget, null);
        // A guest's prints are queued within the event's print budget (EventLimit when it is spent).
        var result = enqueuer.Enqueue(
            eventId,
            configs,
            request.LocalMediaKeys,
            request.Copies,
            settings.Print.SpreadCopiesAcrossPrinters,
            withinEventLimit: true);

        if (!result.Queued)
        {
            // Any reason not listed falls to the "no config accepts" message, so a new reject
            // reason shows that text until it gets its own arm.
            var message = result.Reason switch
            {
                PrintRejectReason.UnknownKey => $"Unknown localMediaKey: {result.RejectedKey}",
                PrintRejectReason.NotPrintable => $"Not a printable still image: {result.RejectedKey}",
                PrintRejectReason.EventLimit => "This event's prints have run out",
                _ => $"No enabled printer config accepts this media: {result.RejectedKey}",
            };
            return Error(message, StatusCodes.Status422UnprocessableEntity);
        }

        // 202 because the rows are only queued; printing happens later in the worker.
        return Results.Json(new LocalPrintEnqueueResponse(true, result.JobIds), LocalServerJsonOptions.Default, statusCode: StatusCodes.Status202Accepted);
    }

    private static IResult Error(string message, int statusCode) =>
        Results.Json(new ErrorResponse(message), LocalServerJsonOptions.Default, statusCode: statusCode);

    public sealed record ErrorResponse(string Error);
}
