using Microsoft.Extensions.Logging;
using SysaVan.Booth.Services.Connectivity;
using SysaVan.Booth.Services.EventSession;
using SysaVan.Booth.Services.Print;

namespace SysaVan.Booth.Services.Capture;

/// <summary>
/// Holds the booth's health for everything that has to sit the same on every surface: the start screen, the camera failure
/// screens, the dashboard's banner and the operator's cards read one snapshot, so the booth can't say two things at once.
/// The camera and the connection change the snapshot the moment they do; the printers and the watch folder's drive are
/// re-read on a slow tick.
/// </summary>
public sealed class BoothHealthMonitor : IDisposable
{
    /// <summary>How often the printers and the disk are looked at again.</summary>
    public static readonly TimeSpan Poll = TimeSpan.FromSeconds(5);

    private readonly ICameraControl _camera;
    private readonly IConnectivityProvider _connectivity;
    private readonly IEventSessionService _session;
    private readonly IPrinterConfigRepository _printerConfigs;
    private readonly ISpoolerGateway _spooler;
    private readonly Func<string?, double?> _diskFreeGb;
    private readonly ILogger<BoothHealthMonitor> _log;
    private readonly ITimer _timer;
    private readonly EventHandler _signal;
    private readonly object _gate = new();

    // Serialises the reading: a look waits behind one already in flight.
    private readonly object _looking = new();
    /// <summary>
    /// _watching, _looked and _raised are only read or written under _gate.
    /// </summary>
    private bool _watching;
    private bool _disposed;
    private Looked? _looked;
    private BoothHealth? _raised;

    public BoothHealthMonitor(
        ICameraControl camera,
        IConnectivityProvider connectivity,
        IEventSessionService session,
        IPrinterConfigRepository printerConfigs,
        ISpoolerGateway spooler,
        TimeProvider time,
        ILogger<BoothHealthMonitor> log)
        : this(camera, connectivity, session, printerConfigs, spooler, time, log, HeartbeatStateProvider.TryGetDiskFreeGb)
    {
    }

    internal BoothHealthMonitor(
        ICameraControl camera,
        IConnectivityProvider connectivity,
        IEventSessionService session,
        IPrinterConfigRepository printerConfigs,
        ISpoolerGateway spooler,
        TimeProvider time,
        ILogger<BoothHealthMonitor> log,
        Func<string?, double?> diskFreeGb)
    {
        _camera = camera;
        _connectivity = connectivity;
        _session = session;
        _printerConfigs = printerConfigs;
        _spooler = spooler;
        _diskFreeGb = diskFreeGb;
        _log = log;
        // One delegate instance is kept so the same handler that was added can be removed in Stop.
        _signal = (_, _) => Publish();
        // Created disarmed; Look arms it one-shot after each reading, so ticks never overlap and a
        // slow read only delays the next one.
        _timer = time.CreateTimer(_ => Look(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    /// <summary>Raised when the composed health changes, on the thread that noticed it: subscribers marshal to theirs.</summary>
    public event EventHandler? Changed;

    /// <summary>The booth's health now; null before the first look and while stopped.</summary>
    public BoothHealth? Current
    {
        get
        {
            lock (_gate)
            {
                return Compose();
            }
        }
    }

    /// <summary>Starts watching and looks at once; idempotent.</summary>
    public void Watch()
    {
        lock (_gate)
        {
            if (_watching || _disposed)
            {
                return;
            }

            _watching = true;
        }

        // Subscribed outside _gate so a handler firing during subscription can take _gate in
        // Publish without a lock-order problem.
        _camera.StatusChanged += _signal;
        _connectivity.Changed += _signal;
        Look();
    }

    /// <summary>Deaf until watched again; anything answered since is not trusted.</summary>
    public void Stop()
    {
        lock (_gate)
        {
            if (!_watching)
            {
                return;
            }

            _watching = false;
            // Clearing the last look makes Current null and stops any reading already in flight
            // from being kept, so nothing from before the stop leaks into the next watch.
            _looked = null;
            // Forgetting what was raised makes the first composition after a new Watch always
            // notify.
            _raised = null;
            _timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }

        _camera.StatusChanged -= _signal;
        _connectivity.Changed -= _signal;
    }

    public void Dispose()
    {
        Stop();
        lock (_gate)
        {
            _disposed = true;
        }

        // Stop runs first so the timer is disarmed before disposal; _disposed keeps a later Watch
        // from re-arming a disposed timer.
        _timer.Dispose();
    }

    /// <summary>One reading of the printers and the disk, then a notice. Looks serialise behind one already in flight; each look re-arms the tick.</summary>
    private void Look()
    {
        lock (_looking)
        {
            DiskLevel was;
            lock (_gate)
            {
                if (!_watching)
                {
                    return;
                }

                // Before the first look the previous level counts as Ok, so only a Low or Full
                // first reading gets logged.
                was = _looked?.Disk ?? DiskLevel.Ok;
            }

            // The disk and spooler are read outside _gate so slow I/O never blocks Current or
            // Publish; _looking alone keeps two reads from interleaving.
            var freeGb = ReadDisk();
            var printer = ReadPrinters();
            var disk = BoothHealth.DiskLevelOf(freeGb);
            var looked = new Looked(printer, disk, freeGb is { } free ? Math.Round(free, 1) : null);

            lock (_gate)
            {
                // Stop may have run during the read; the result is dropped and the timer left
                // disarmed.
                if (!_watching)
                {
                    return;
                }

                _looked = looked;
                _timer.Change(Poll, Timeout.InfiniteTimeSpan);
            }

            if (looked.Disk != was)
            {
                LogDisk(looked);
            }
        }

        // Publish is outside _looking so a subscriber that reads Current or triggers another look
        // can't deadlock against this one.
        Publish();
    }

    /// <summary>The watch folder's drive now; a read it can't manage shows no notice and is logged.</summary>
    private double? ReadDisk()
    {
        try
        {
            return _diskFreeGb(_session.CurrentWatchFolder);
        }
        catch (Exception exception)
        {
            _log.LogWarning(exception, "Capture: couldn't read the free space on the watch folder's drive");
            return null;
        }
    }

    private BoothPrinter ReadPrinters()
    {
        try
        {
            // Only database failures fall back to the last look; any other exception leaves Look
            // before it re-arms the timer.
            return BoothPrinter.Read(PrintRunSelection.EffectiveConfigs(_session.CurrentPrintConfigIds, _printerConfigs.ListEnabled()), _spooler);
        }
        catch (Exception exception) when (exception is System.Data.Common.DbException)
        {
            _log.LogWarning(exception, "Capture: couldn't read the printers for the booth's health; keeping the last look");
            lock (_gate)
            {
                // Taking _gate here is safe because no lock is held at this point, only _looking.
                return _looked?.Printer ?? BoothPrinter.None;
            }
        }
    }

    private void LogDisk(Looked looked)
    {
        switch (looked.Disk)
        {
            case DiskLevel.Low:
                _log.LogWarning("Capture: the watch folder's drive has {FreeGb} GB free (under {Gb} GB)", looked.FreeGb, BoothHealth.LowUnderGb);
                break;
            case DiskLevel.Full:
                _log.LogWarning("Capture: the watch folder's drive has {FreeGb} GB free; no new session starts until there is {Gb} GB", looked.FreeGb, BoothHealth.FullUnderGb);
                break;
            default:
                _log.LogInformation("Capture: the watch folder's drive has room again ({FreeGb} GB free)", looked.FreeGb);
                break;
        }
    }

    private void Publish()
    {
        BoothHealth? now;
        lock (_gate)
        {
            now = Compose();
            // Records compare by value, so an identical recomposition raises nothing;
            // BoothPrinter's reason is part of that comparison.
            if (now is null || now == _raised)
            {
                return;
            }

            _raised = now;
        }

        try
        {
            // The event is raised outside _gate, and a throwing handler is logged so it can't
            // break the camera, connectivity or timer thread that called in.
            Changed?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception exception)
        {
            _log.LogError(exception, "Capture: a booth health change's handler failed");
        }
    }

    /// <summary>Current only from the first look on; null means nobody may be told yet.</summary>
    private BoothHealth? Compose()
    {
        if (!_watching || _looked is not { } looked)
        {
            return null;
        }

        // Camera and connectivity are read live on each compose, while printers and disk come from
        // the last look, up to one poll old.
        var camera = _camera.Status;
        return new BoothHealth(camera.State, looked.Printer, _connectivity.IsOnline, looked.Disk, looked.FreeGb, camera.Problem);
    }

    private sealed record Looked(BoothPrinter Printer, DiskLevel Disk, double? FreeGb);
}
