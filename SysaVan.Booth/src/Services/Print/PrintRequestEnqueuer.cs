using SysaVan.Booth.Services.Capture.NewDesigns;
using SysaVan.Booth.Services.Storage;
using SysaVan.Booth.Services.Variants;

namespace SysaVan.Booth.Services.Print;

/// <summary>
/// The print button's enqueue path: validate, classify, split copies across ready printers when asked, persist, signal the worker.
/// </summary>
public sealed class PrintRequestEnqueuer : IPrintRequestEnqueuer
{
    private readonly IPrintQueueRepository _printQueue;
    private readonly IUploadQueueRepository _uploads;
    private readonly IVariantMediaRepository _variants;
    private readonly ISpoolerGateway _spooler;
    private readonly IPrintWorkerWaker _printWaker;
    private readonly TimeProvider _time;
    private readonly IEventPrintBudget? _budget;
    private readonly INewDesignFiles? _newDesigns;

    public PrintRequestEnqueuer(
        IPrintQueueRepository printQueue,
        IUploadQueueRepository uploads,
        IVariantMediaRepository variants,
        ISpoolerGateway spooler,
        IPrintWorkerWaker printWaker,
        TimeProvider time,
        IEventPrintBudget? budget = null,
        INewDesignFiles? newDesigns = null)
    {
        _printQueue = printQueue;
        _uploads = uploads;
        _variants = variants;
        _spooler = spooler;
        _printWaker = printWaker;
        _time = time;
        _budget = budget;
        _newDesigns = newDesigns;
    }

    public PrintEnqueueResult Enqueue(
        string eventId,
        IReadOnlyList<PrinterConfig> effectiveConfigs,
        IReadOnlyList<string> localMediaKeys,
        int copies,
        bool spread,
        bool withinEventLimit = false)
    {
        // These flags are worked out once over all selected printers; each key is then checked
        // against the flag for its own class.
        var hasStrip = effectiveConfigs.Any(c => c.IsStripConfig);
        var hasStandard = effectiveConfigs.Any(c => !c.IsStripConfig);
        var resolved = new List<(string Key, PrintClass Class)>(localMediaKeys.Count);

        // Every key is checked before anything is written, so one bad key rejects the whole
        // request and nothing is queued.
        foreach (var key in localMediaKeys)
        {
            // The media is looked up in the upload queue first, then in the variants,
            // then among the new-design files.
            var media = ResolveMedia(eventId, key);
            if (media is null)
            {
                return Rejected(key, PrintRejectReason.UnknownKey);
            }

            var (contentType, width, height) = media.Value;
            if (!PrintClassifier.IsPrintableStill(contentType))
            {
                return Rejected(key, PrintRejectReason.NotPrintable);
            }

            // Strips need a strip printer and everything else a standard one among
            // the selected printers; otherwise the whole request is rejected.
            var printClass = PrintClassifier.Classify(width, height);
            var hasMatching = printClass == PrintClass.Strip ? hasStrip : hasStandard;
            if (!hasMatching)
            {
                return Rejected(key, PrintRejectReason.NoPrinterForSize);
            }

            resolved.Add((key, printClass));
        }

        var now = _time.GetUtcNow();
        // A single copy is never split, whatever the spread flag says.
        var spreading = spread && copies > 1;
        var readyPrinters = new Dictionary<PrintClass, int>();
        var unspread = new List<PrintQueueRequest>(resolved.Count);
        foreach (var (key, printClass) in resolved)
        {
            var pieces = 1;
            if (spreading)
            {
                // Ready counts are cached per class, so the spooler is asked once per class per
                // request.
                if (!readyPrinters.TryGetValue(printClass, out var ready))
                {
                    ready = CountReadyPrinters(effectiveConfigs, printClass);
                    readyPrinters[printClass] = ready;
                }

                // Split the copies into one piece per ready printer of the class when
                // there are more ready printers than requests of that class.
                if (resolved.Count(p => p.Class == printClass) < ready)
                {
                    pieces = ready;
                }
            }

            // The copies and piece count travel together; the split itself happens later, in the
            // budget or in the loop below.
            unspread.Add(new PrintQueueRequest(key, copies, PrintClassWire.ToWire(printClass), pieces, false));
        }

        // Within the event limit the budget admits and writes the whole batch; when it
        // queues nothing, the request is rejected.
        IReadOnlyList<long> ids;
        int sheets;
        if (withinEventLimit && _budget is { } budget)
        {
            var verdict = budget.Queue(eventId, unspread, checkActivity: false);
            // The whole request is rejected only when the budget queues nothing; a partial
            // admission is returned as queued, with the budget's own sheet count.
            if (verdict.JobIds.Count == 0 && unspread.Count > 0)
            {
                // The first request's key is reported, because the budget's verdict does not name
                // a particular key.
                return Rejected(unspread[0].LocalMediaKey, PrintRejectReason.EventLimit);
            }

            ids = verdict.JobIds;
            sheets = verdict.SheetsQueued;
        }
        else
        {
            // Without a limit each piece of each request becomes its own queue row.
            var jobIds = new List<long>(unspread.Count);
            foreach (var request in unspread)
            {
                foreach (var slice in PrintPieces.SplitCopies(request.Copies, request.Pieces))
                {
                    jobIds.Add(_printQueue.Enqueue(
                        eventId, request.LocalMediaKey, slice, request.RequestedClass, now, autoQueued: false));
                }
            }

            ids = jobIds;
            // This sheet count is the number of copies times the number of requests, however the
            // copies were split into pieces.
            sheets = copies * unspread.Count;
        }

        // The print worker is woken only after every row has been written; a rejected request
        // never wakes it.
        _printWaker.Wake();
        return new PrintEnqueueResult(ids, SheetsQueued: sheets);
    }

    private static PrintEnqueueResult Rejected(string key, PrintRejectReason reason) =>
        new(Array.Empty<long>(), RejectedKey: key, Reason: reason);

    private int CountReadyPrinters(IReadOnlyList<PrinterConfig> effectiveConfigs, PrintClass printClass) =>
        effectiveConfigs.Where(c => printClass == PrintClass.Strip ? c.IsStripConfig : !c.IsStripConfig)
            .Select(c => c.WindowsPrinterName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count(name =>
            {
                var snapshot = _spooler.TryGetQueueSnapshot(name);
                // A printer with no queue snapshot counts as not ready.
                return snapshot is not null && snapshot.State == PrinterReachability.Ready;
            });

    private (string ContentType, int Width, int Height)? ResolveMedia(string eventId, string key)
    {
        var upload = _uploads.TryGetByEventAndKey(eventId, key);
        if (upload is not null)
        {
            return (upload.ContentType, upload.Width, upload.Height);
        }

        var variant = _variants.TryGetByKey(eventId, key);
        if (variant is not null)
        {
            return (variant.ContentType, variant.Width, variant.Height);
        }

        // New-design keys resolve through the design's own files.
        if (!NewDesign.IsKey(key))
        {
            return null;
        }

        // With no new-design files service, a new-design key resolves to null and is rejected as
        // unknown.
        return _newDesigns?.MediaOf(eventId, key);
    }
}
