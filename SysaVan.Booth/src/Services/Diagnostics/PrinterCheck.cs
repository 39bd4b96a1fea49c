using System.Drawing;
using System.Globalization;
using SysaVan.Booth.Services.Print;

namespace SysaVan.Booth.Services.Diagnostics;

/// <remarks>
/// The photos size is what walks out of the booth, so it gets the job. --no-print
/// skips it, and the job is cancelled if the printer never takes it off the queue.
/// </remarks>
internal sealed class PrinterCheck
{
    /// <summary>"Ready" on the spooler is the printer being idle, not healthy on its own: it can be the
    /// photos size and still be out of paper. The print is what settles it.</summary>
    public const string StatusStep = "Printer status";

    /// <remarks>
    /// Generous because grid prints take a while and "Ready" can be the size out of
    /// paper: a check that hangs on the printing screen is the defect this check
    /// exists to diagnose, not a bug in it.
    /// </remarks>
    public static readonly TimeSpan PrintWithin = TimeSpan.FromMinutes(3);

    private static readonly TimeSpan _poll = TimeSpan.FromSeconds(1);

    public const string PrintStep = "One print";

    private readonly IReadOnlyList<PrinterConfig> _configs;
    private readonly ISpoolerGateway _spooler;
    private readonly IPrintJobSubmitter _submitter;
    private readonly Func<PrinterConfig, Bitmap> _testGrid;
    private readonly TimeProvider _time;

    public PrinterCheck(
        IReadOnlyList<PrinterConfig> configs,
        ISpoolerGateway spooler,
        IPrintJobSubmitter submitter,
        Func<PrinterConfig, Bitmap> testGrid,
        TimeProvider time)
    {
        _configs = configs;
        _spooler = spooler;
        _submitter = submitter;
        _testGrid = testGrid;
        _time = time;
    }

    public HardwareCheckStep Status()
    {
        // Names are deduplicated case-insensitively, so two sizes on one printer are reported
        // once; an empty list fails before any spooler call.
        var names = _configs.Select(config => config.WindowsPrinterName).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (names.Count == 0)
        {
            return HardwareCheckStep.Failed(StatusStep, "No printer is set up in Settings › Printing");
        }

        var states = new List<string>();
        var anyReady = false;
        foreach (var name in names)
        {
            var snapshot = _spooler.TryGetQueueSnapshot(name);
            // One ready printer passes the step; the others are still listed so the operator sees
            // which one needs attention.
            anyReady |= snapshot?.State == PrinterReachability.Ready;
            // A null snapshot means the spooler could not read the queue, which is told apart from
            // a printer that is only offline.
            states.Add($"{name}: {snapshot?.State switch
            {
                null => "Windows can't read it",
                PrinterReachability.Ready => "ready",
                PrinterReachability.NeedsAttention => snapshot.Reason is { } reason ? $"needs attention, {reason}" : "needs attention",
                _ => "not connected",
            }}");
        }

        var summary = string.Join("; ", states);
        return anyReady
            ? HardwareCheckStep.Passed(StatusStep, summary)
            : HardwareCheckStep.Failed(StatusStep, $"{summary}. No printer is ready");
    }

    public async Task<HardwareCheckStep> PrintAsync(bool noPrint, string? printer, CancellationToken ct)
    {
        if (noPrint)
        {
            return HardwareCheckStep.Skipped(PrintStep, "--no-print");
        }

        // Strip sizes are left out: the check prints the photos size.
        var candidates = _configs.Where(config => !config.IsStripConfig);
        // Without a named printer the first photos size whose printer is ready gets the job; a
        // named printer is matched case-insensitively whatever its state.
        var config = printer is null
            ? candidates.FirstOrDefault(candidate =>
                _spooler.TryGetQueueSnapshot(candidate.WindowsPrinterName)?.State == PrinterReachability.Ready)
            : candidates.FirstOrDefault(candidate =>
                string.Equals(candidate.WindowsPrinterName, printer, StringComparison.OrdinalIgnoreCase));
        if (config is null)
        {
            return HardwareCheckStep.Failed(PrintStep,
                printer is null
                    ? "No ready printer has a photos size set up in Settings › Printing"
                    : $"{printer} has no photos size set up in Settings › Printing");
        }

        // The unique suffix is what tells our job apart from one the operator
        // has queued on the same printer.
        var jobName = $"SysaVan hardware check {_time.GetUtcNow().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)}";
        try
        {
            // The bitmap is disposed as soon as Submit returns, so the submitter must have
            // finished reading it by then.
            using var physical = _testGrid(config);
            _submitter.Submit(config, 1, physical, jobName);
        }
        catch (Exception ex)
        {
            // Any submission failure, including one thrown while drawing the grid, becomes a
            // failed step rather than an exception.
            return HardwareCheckStep.Failed(PrintStep, $"{config.Name}: Windows didn't take the print ({ex.Message})");
        }

        var started = _time.GetTimestamp();
        // Elapsed time comes from the injected TimeProvider, so a fake clock can drive the
        // three-minute limit in tests.
        while (_time.GetElapsedTime(started) < PrintWithin)
        {
            // The delay comes before the first query, giving the spooler a second to list the job;
            // cancellation throws out of the check.
            await Task.Delay(_poll, _time, ct).ConfigureAwait(false);
            // An unreadable queue keeps waiting; only a job that is gone counts as taken.
            if (_spooler.IsJobPresent(config.WindowsPrinterName, jobName) == false)
            {
                return HardwareCheckStep.Passed(PrintStep, string.Create(CultureInfo.InvariantCulture,
                    $"The test grid went to {config.Name} and left the Windows queue after {_time.GetElapsedTime(started).TotalSeconds:0} s: check the sheet"));
            }
        }

        // Cancelling on timeout keeps a stuck test grid from printing later in the middle of an
        // event.
        var cancelled = _spooler.TryCancelJob(config.WindowsPrinterName, jobName);
        return HardwareCheckStep.Failed(PrintStep,
            $"The test grid was still in {config.WindowsPrinterName}'s Windows queue after {PrintWithin.TotalMinutes:0} minutes" +
            (cancelled ? "; it's cancelled" : "; cancel it in the printer's Windows queue"));
    }
}
