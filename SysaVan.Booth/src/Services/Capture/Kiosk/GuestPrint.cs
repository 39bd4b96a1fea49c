using Microsoft.Extensions.Logging;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services.Capture.Session;
using SysaVan.Booth.Services.Capture.AiPrint;
using SysaVan.Booth.Services.EventSession;
using SysaVan.Booth.Services.LocalMediaKey;
using SysaVan.Booth.Services.Print;
using System.Data.Common;
using System.IO;

namespace SysaVan.Booth.Services.Capture.Kiosk;

/// <summary>
/// What the share screen's Print button does. While <see cref="Watch"/> runs, the printers of
/// the screen's print class, the event's guest-print count, its budget's copies left and its AI
/// print switch are read on a beat. Pressed, copies of the kept file are queued, fire-and-forget.
/// </summary>
public sealed class GuestPrint : IDisposable
{
    /// <summary>How often the printer is looked at, while <see cref="Watch"/> is running.</summary>
    public static readonly TimeSpan PrinterPoll = TimeSpan.FromSeconds(3);

    /// <summary>How often a tap's print is tried again, while it can't be queued yet.</summary>
    public static readonly TimeSpan Poll = TimeSpan.FromSeconds(1);

    /// <summary>How long a tap's print is tried before nothing is queued.</summary>
    public static readonly TimeSpan PrintWait = TimeSpan.FromMinutes(2);

    private readonly IEventSessionService _session;
    private readonly ILocalMediaKeyComputer _keys;
    private readonly IPrintRequestEnqueuer _enqueuer;
    private readonly IPrinterConfigRepository _printerConfigs;
    private readonly ISpoolerGateway _spooler;
    private readonly ISettingsStore _settings;
    private readonly TimeProvider _time;
    private readonly ILogger<GuestPrint> _log;
    private readonly ICaptureEventPrinting? _capturePrinting;
    private readonly IEventPrintBudget? _budget;
    private readonly object _gate = new();
    private CancellationTokenSource? _watch;
    private PrintClass? _watching;
    private GuestPrintState _state = GuestPrintState.Unknown;
    private bool _disposed;
    private Task _settled = Task.CompletedTask;

    /// <param name="capturePrinting">
    /// The event's stored print choices — the guest-prints count reads them (50 when there are
    /// none, and never more). May be null.
    /// </param>
    public GuestPrint(IEventSessionService session, ILocalMediaKeyComputer keys,
        IPrintRequestEnqueuer enqueuer, IPrinterConfigRepository printerConfigs,
        ISpoolerGateway spooler, ISettingsStore settings, TimeProvider time,
        ILogger<GuestPrint> log, ICaptureEventPrinting? capturePrinting = null,
        IEventPrintBudget? budget = null)
    {
        _session = session;
        _keys = keys;
        _enqueuer = enqueuer;
        _printerConfigs = printerConfigs;
        _spooler = spooler;
        _settings = settings;
        _time = time;
        _log = log;
        _capturePrinting = capturePrinting;
        _budget = budget;
    }

    /// <summary>
    /// The state changed — the printer came or went, or the event started or ended. Raised on
    /// the watch's own thread.
    /// </summary>
    public event EventHandler? Changed;

    public GuestPrintState State
    {
        get { lock (_gate) return _state; }
    }

    /// <summary>
    /// The last print tap's print's queueing — <see cref="Task.CompletedTask"/> with none. Lets
    /// a test wait it out instead of polling the queue.
    /// </summary>
    internal Task Settled
    {
        get { lock (_gate) return _settled; }
    }

    /// <summary>
    /// Starts watching the printer, and reports every change of it — the printer or its paper
    /// came or went, or the event started or ended. Once the screen has walked away (or been
    /// disposed), no state is reported again.
    /// </summary>
    public void Watch(PrintClass printClass)
    {
        lock (_gate)
        {
            // Watching the print class already watched does nothing, so a repeated call keeps the
            // running loop and its last state.
            if (_disposed || _watching == printClass) return;
            StopLocked();
            _watching = printClass;
            var watch = new CancellationTokenSource();
            _watch = watch;
            // The loop gets its own token source, so a later Watch or Stop can tell the old loop
            // apart and make it quit without touching the new one.
            _ = Task.Run(() => WatchAsync(watch, printClass), CancellationToken.None);
        }
    }

    public void Stop()
    {
        lock (_gate) StopLocked();
    }

    /// <summary>
    /// The share screen's guest-print button: asks that many copies of the kept file be
    /// queued. <paramref name="copies"/> is clamped to at least 1 and at most the event's own
    /// guest-print count (never more than 50).
    /// </summary>
    public void Print(CaptureOutput print, int copies)
    {
        ArgumentNullException.ThrowIfNull(print);
        var eventId = _session.CurrentEventId;
        if (eventId is null)
        {
            _log.LogWarning("Capture: a Print tap came with no event running; nothing is printed");
            return;
        }

        lock (_gate)
        {
            var previous = _settled;
            // Each tap runs on its own; taps are never merged, so two quick taps queue two prints.
            var next = Task.Run(() => PrintAsync(eventId, print.KeptPath, copies), CancellationToken.None);
            // Chaining onto the previous task keeps Settled waiting on every tap so far, not just
            // the last one.
            _settled = Task.WhenAll(previous, next);
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            StopLocked();
        }
    }

    private void StopLocked()
    {
        _watch?.Cancel();
        _watch = null;
        _watching = null;
        // Going back to Unknown means the next loop's first read always differs and raises Changed
        // at once.
        _state = GuestPrintState.Unknown;
    }

    private async Task WatchAsync(CancellationTokenSource watch, PrintClass printClass)
    {
        var ct = watch.Token;
        try
        {
            while (true)
            {
                var state = Read(printClass);
                bool changed;
                lock (_gate)
                {
                    // A loop whose source was replaced or cancelled drops its read, so a stale
                    // printer state never overwrites the current watch's state.
                    if (!ReferenceEquals(_watch, watch)) return;
                    changed = state != _state;
                    _state = state;
                }

                // Changed is raised outside the lock, so a handler that reads State cannot
                // deadlock against this loop.
                if (changed) Raise();
                // The delay takes the injected TimeProvider, so a fake clock can step the beat in
                // tests.
                await Task.Delay(PrinterPoll, _time, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Capture: the share screen stopped looking at the printers; Print stays as it is");
        }
        finally
        {
            lock (_gate)
            {
                // Only the current watch clears the fields; a loop that was replaced leaves the
                // newer watch alone.
                if (ReferenceEquals(_watch, watch))
                {
                    _watch = null;
                    _watching = null;
                }

                // The source is disposed under the lock, after StopLocked has already cancelled
                // it, so Cancel is never called on a disposed source by this class.
                watch.Dispose();
            }
        }
    }

    private GuestPrintState Read(PrintClass printClass)
    {
        bool enabled;
        CaptureEventPrintingApplied? applied = null;
        int? standing = null;
        try
        {
            // Only the configs of the screen's print class.
            var configs = EffectiveConfigs()
                .Where(config => config.IsStripConfig == (printClass == PrintClass.Strip));
            enabled = BoothPrinter.Read(configs, _spooler).Level == PrinterLevel.Ready;
            var eventId = _session.CurrentEventId;
            if (eventId is not null)
            {
                applied = _capturePrinting?.GetApplied(eventId);
                standing = _budget?.Standing(eventId).Left;
            }
        }
        catch (DbException ex)
        {
            // A database error reads as "not ready", so the button hides instead of offering
            // prints that can't be queued.
            _log.LogWarning(ex, "Capture: couldn't read the printers for the share screen; Print hides until they can be read");
            enabled = false;
            applied = null;
            standing = null;
        }

        // With no event or no stored choices, the guest-print count and AI switch read from a null
        // applied value.
        return new GuestPrintState(enabled, applied?.Choices.GuestPrints, standing,
            CaptureAiPrintSwitch.Read(applied).On);
    }

    /// <summary>
    /// The printer configs this event prints with, out of the enabled ones.
    /// </summary>
    private IReadOnlyList<PrinterConfig> EffectiveConfigs() =>
        PrintRunSelection.EffectiveConfigs(_session.CurrentPrintConfigIds, _printerConfigs.ListEnabled());

    private async Task PrintAsync(string eventId, string path, int copies)
    {
        PrintEnqueueResult? done = null;
        // The deadline is fixed at the tap, so every retry together, key computing included, stays
        // within PrintWait (two minutes).
        var until = _time.GetUtcNow() + PrintWait;
        string? key = null;
        try
        {
            while (true)
            {
                // The file's key is computed once it's on disk, and kept while the enqueue is retried.
                if (key is null && File.Exists(path))
                {
                    // No cancellation is passed, so a tap's print keeps trying after the screen
                    // stops or is disposed.
                    switch (await _keys.ComputeAsync(path, Path.GetDirectoryName(path), CancellationToken.None)
                        .ConfigureAwait(false))
                    {
                        case LocalMediaKeyResult.Ok ok:
                            key = ok.LocalMediaKey;
                            break;
                        case LocalMediaKeyResult.UnsupportedExtension unsupported:
                            _log.LogWarning("Capture: the guest's print {Path} can't be named ({Extension}); nothing is printed",
                                path, unsupported.Extension);
                            return;
                    }
                }

                if (key is not null)
                {
                    done = await EnqueueAsync(eventId, key, copies).ConfigureAwait(false);
                    if (done is not null)
                    {
                        if (done.Queued)
                        {
                            _log.LogInformation("Capture: the guest's print {Name} is queued ({Copies} copies)",
                                Path.GetFileName(path), done.SheetsQueued);
                            return;
                        }

                        // UnknownKey means the upload hasn't been recorded yet, so only that
                        // reason is retried; any other rejection ends the tap.
                        if (done.Reason != PrintRejectReason.UnknownKey)
                        {
                            _log.LogWarning("Capture: the guest's print {Name} wasn't queued ({Reason})",
                                Path.GetFileName(path), done.Reason);
                            return;
                        }
                    }
                }

                if (_time.GetUtcNow() >= until)
                {
                    _log.LogWarning("Capture: the guest's print {Name} wasn't in the watch folder's uploads after {Minutes} minutes; nothing is printed",
                        Path.GetFileName(path), PrintWait.TotalMinutes);
                    return;
                }

                // Once the deadline is reached the loop ends on the next check, so at most one
                // more Poll-long wait past PrintWait.
                await Task.Delay(Poll, _time).ConfigureAwait(false);
                done = null;
            }
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Capture: the guest's print {Path} couldn't be queued", path);
        }
    }

    /// <summary>
    /// Queues the key's print on the event's configs, duplicates allowed. The copies are clamped
    /// to at least 1 and at most the event's guest-print count (50 when there's none, and never
    /// more). Null when the database couldn't be reached yet.
    /// </summary>
    private async Task<PrintEnqueueResult?> EnqueueAsync(string eventId, string key, int copies)
    {
        // Settings are loaded outside the try, so a failure there isn't retried as a database
        // hiccup and ends the tap through PrintAsync's catch.
        var settings = await _settings.LoadAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            // Example: a stored count of 3 and a tap for 5 gives 3 copies; no choices gives up to
            // 50; a count of 0 or less still allows 1 copy.
            var granted = Math.Min(50, _capturePrinting?.GetApplied(eventId)?.Choices.GuestPrints ?? 50);
            return _enqueuer.Enqueue(eventId, EffectiveConfigs(),
                new[] { key }, Math.Clamp(copies, 1, Math.Max(1, granted)),
                settings.Print.SpreadCopiesAcrossPrinters, withinEventLimit: true);
        }
        catch (DbException ex)
        {
            _log.LogWarning(ex, "Capture: couldn't queue the guest's print yet; trying again");
            return null;
        }
    }

    private void Raise()
    {
        try
        {
            // A throwing handler is logged and swallowed so it can't end the watch loop.
            Changed?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Capture: a share screen Print change's handler failed");
        }
    }
}
