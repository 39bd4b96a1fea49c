using System.Printing;

using Microsoft.Extensions.Logging;

namespace SysaVan.Booth.Services.Print;

/// <summary>
/// The spooler reads, over the Windows print API (System.Printing). Every read
/// failure degrades to null/false so the caller treats it as an environmental
/// soft retry rather than a missing printer.
/// </summary>
public sealed class SystemPrintingSpoolerGateway : ISpoolerGateway
{
    private readonly ILogger<SystemPrintingSpoolerGateway> _log;

    /// <summary>PRINTER_ATTRIBUTE_WORK_OFFLINE -- the Work Offline toggle, which
    /// winspool reports in QueueAttributes rather than IsOffline.</summary>
    private const int WorkOfflineAttribute = 0x0400;

    public SystemPrintingSpoolerGateway(ILogger<SystemPrintingSpoolerGateway> log) => _log = log;

    /// <summary>
    /// Null means the queue could not be read at all; callers must keep that distinct from a
    /// NotDetected snapshot.
    /// </summary>
    public SpoolerQueueSnapshot? TryGetQueueSnapshot(string windowsPrinterName)
    {
        try
        {
            using var server = new LocalPrintServer();
            using var queue = server.GetPrintQueue(windowsPrinterName);
            // Refresh is needed because a freshly fetched queue may hold cached status, and the
            // offline/jam flags would lag the device.
            queue.Refresh();
            var (reachability, reason) = ClassifyDevice(
                queue.IsOffline, queue.IsInError, queue.IsOutOfPaper, queue.IsPaperJammed,
                (int)queue.QueueAttributes);
            // NumberOfJobs counts every job in the queue, not only this booth's documents.
            return new SpoolerQueueSnapshot(queue.NumberOfJobs, reachability, reason);
        }
        catch (Exception ex)
        {
            // Unreadable queue is environmental, never a hard-missing printer.
            _log.LogDebug(ex, "Spooler snapshot unreadable for printer {Printer} -- treating as environmental (soft retry)", windowsPrinterName);
            return null;
        }
    }

    public string? TryGetPortName(string windowsPrinterName)
    {
        try
        {
            using var server = new LocalPrintServer();
            using var queue = server.GetPrintQueue(windowsPrinterName);
            // A blank port name is folded into null so callers only test one "unknown" value.
            var port = queue.QueuePort?.Name;
            return string.IsNullOrWhiteSpace(port) ? null : port;
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Port unreadable for printer {Printer}", windowsPrinterName);
            return null;
        }
    }

    public bool? IsJobPresent(string windowsPrinterName, string documentName)
    {
        try
        {
            using var server = new LocalPrintServer();
            using var queue = server.GetPrintQueue(windowsPrinterName);
            queue.Refresh();
            // Each job info is disposed as it is visited, including the one matched on early
            // return.
            foreach (var job in queue.GetPrintJobInfoCollection())
            using (job)
            {
                // Ordinal comparison: the document name is matched exactly, case included, so
                // callers must pass the same name they printed with.
                if (string.Equals(job.Name, documentName, StringComparison.Ordinal))
                    return true;
            }
            return false;
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Spooler job list unreadable for printer {Printer} -- keep watching", windowsPrinterName);
            return null;  // a healthy read that is false would cancel a job that printed
        }
    }

    /// <summary>
    /// Cancels only the first job with a matching name; duplicates after it stay queued. False
    /// covers both "not found" and "read failed".
    /// </summary>
    public bool TryCancelJob(string windowsPrinterName, string documentName)
    {
        try
        {
            using var server = new LocalPrintServer();
            using var queue = server.GetPrintQueue(windowsPrinterName);
            queue.Refresh();
            foreach (var job in queue.GetPrintJobInfoCollection())
            using (job)
            {
                if (!string.Equals(job.Name, documentName, StringComparison.Ordinal))
                    continue;
                job.Cancel();
                return true;
            }
            return false;
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Could not cancel Windows job '{Document}' on printer {Printer} -- best effort only", documentName, windowsPrinterName);
            return false;
        }
    }

    /// <summary>Pure classifier, unit-tested without a spooler. Offline and
    /// Work Offline win over faults; among faults a jam outranks out-of-paper,
    /// which outranks a generic error.</summary>
    public static (PrinterReachability Reachability, string? Reason) ClassifyDevice(
        bool isOffline, bool isInError, bool isOutOfPaper, bool isPaperJammed, int rawQueueAttributes)
    {
        // An offline device or a Work Offline queue reads as not detected,
        // not as a fault.
        if (isOffline || (rawQueueAttributes & WorkOfflineAttribute) != 0)
            return (PrinterReachability.NotDetected, null);

        // Order matters: a jammed printer often also reports out-of-paper or error, and the
        // operator should see the most specific cause.
        if (isPaperJammed)
            return (PrinterReachability.NeedsAttention, PaperJamReason);
        if (isOutOfPaper)
            return (PrinterReachability.NeedsAttention, OutOfPaperReason);
        if (isInError)
            return (PrinterReachability.NeedsAttention, PrinterErrorReason);
        return (PrinterReachability.Ready, null);
    }

    /// <summary>
    /// Public so tests and the UI can compare against the exact reason strings returned.
    /// </summary>
    public const string PaperJamReason = "Paper jam";
    public const string OutOfPaperReason = "Out of paper";
    public const string PrinterErrorReason = "Printer error";
}
