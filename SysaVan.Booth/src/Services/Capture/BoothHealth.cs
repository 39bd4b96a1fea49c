using System.Globalization;

namespace SysaVan.Booth.Services.Capture;

public sealed record BoothPrinter(PrinterLevel Level, string? Reason)
{
    public static readonly BoothPrinter None = new(PrinterLevel.None, null);

    /// <summary>
    /// What to say about whether printing can go, read from the spooler's snapshot of each distinct printer the configs name:
    /// any ready printer makes the whole ready; otherwise the first printer that needs attention is named with its reason;
    /// otherwise none is connected. No printer configured says nothing.
    /// </summary>
    public static BoothPrinter Read(IEnumerable<Services.Print.PrinterConfig> configs, Services.Print.ISpoolerGateway spooler)
    {
        ArgumentNullException.ThrowIfNull(configs);
        ArgumentNullException.ThrowIfNull(spooler);

        // Printers are keyed by Windows name without regard to case, so two configs sharing one
        // printer count once; a name the spooler can't snapshot yields a null entry that is
        // neither ready nor needing attention.
        var queues = configs.Select(config => config.WindowsPrinterName)
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .Select(spooler.TryGetQueueSnapshot)
                            .ToList();
        // No configs at all says nothing; configs whose printers all came back null fall through
        // to NotConnected instead.
        if (queues.Count == 0)
        {
            return None;
        }
        // One ready printer outweighs any number needing attention, so a booth with a jammed spare
        // still reads as ready.
        if (queues.Any(printer => printer is not null && printer.State == Services.Print.PrinterReachability.Ready))
        {
            return new BoothPrinter(PrinterLevel.Ready, null);
        }

        // Only the first printer needing attention is named, in config order after de-duplication.
        var problem = queues.FirstOrDefault(printer => printer is not null && printer.State == Services.Print.PrinterReachability.NeedsAttention);
        return problem is null
            ? new BoothPrinter(PrinterLevel.NotConnected, null)
            : new BoothPrinter(PrinterLevel.NeedsAttention, problem.Reason);
    }
}

/// <summary>
/// What keeps the booth from being ready for a walk-up: the camera, the printers, the internet connection and the free space
/// on the watch folder's drive.
/// </summary>
public sealed record BoothHealth(CameraState Camera, BoothPrinter Printer, bool Online, DiskLevel Disk, double? DiskFreeGb, string? CameraProblem = null)
{
    /// <summary>The watch-folder drive reads as low under 2 GB free.</summary>
    public const double LowUnderGb = 2.0;

    /// <summary>The watch-folder drive reads as full under 0.5 GB free.</summary>
    public const double FullUnderGb = 0.5;

    /// <summary>
    /// Ready and any state not listed here count as up; a Ready camera with no card is caught by
    /// NoCard instead.
    /// </summary>
    public bool CameraDown => Camera is CameraState.Starting or CameraState.NoCamera or CameraState.Reconnecting or CameraState.CrashLoop or CameraState.VersionMismatch;

    /// <summary>A camera the app can see that won't release the shutter - Release shutter without card is off and there's no card in.</summary>
    public bool NoCard => Camera == CameraState.Ready && CameraProblem == "noCard";

    /// <summary>Whether this health should stop the subject #, capture, print and transfers from starting.</summary>
    public bool BlocksStart => CameraDown || NoCard || Disk == DiskLevel.Full;

    /// <summary>
    /// With a null reading every comparison is false, so an unreadable disk reads as Ok and never
    /// blocks a start. For example 0.4 reads as Full, 1.9 as Low, and exactly 2.0 as Ok.
    /// </summary>
    public static DiskLevel DiskLevelOf(double? freeGb) => freeGb switch
    {
        < FullUnderGb => DiskLevel.Full,
        < LowUnderGb => DiskLevel.Low,
        _ => DiskLevel.Ok,
    };
}

/// <summary>
/// The booth's every screen word for its health, composed in one place: the start screen's band, the camera failure screens,
/// the dashboard's banner and the operator's cards read one composition, so two surfaces can't disagree about what's wrong.
/// </summary>
public static class BoothHealthLines
{
    /// <summary>The separator between the named causes in one notice.</summary>
    public const string Separator = " · ";

    public const string CameraStarting = "Camera starting";
    public const string NoCamera = "No camera";

    /// <summary>Held by another app: close it, or power-cycle, and the camera comes back.</summary>
    public const string NoCameraInUse = "No camera · close other camera apps, or turn the camera off and on";

    /// <summary>The SDK is missing or can't open the camera: a support install, naming no camera and offering no close-and-retry dead end.</summary>
    public const string NoCameraSupport = "No camera · camera support isn't installed";

    /// <summary>Release shutter without card off and nothing in the slot: say the real fix.</summary>
    public const string CameraNoCard = "Camera won't shoot: turn on Release shutter without card";

    public const string CameraReconnecting = "Camera reconnecting";
    public const string CameraStopped = "Camera stopped";
    public const string CameraReinstall = "Camera needs a reinstall";
    public const string PrinterNeedsAttention = "Printer needs attention";
    public const string PrinterNotConnected = "Printer not connected";
    public const string Offline = "Offline";

    /// <summary>The start screen's words for every cause, joined; null when nothing is wrong. The camera's words come from <see cref="Camera"/>.</summary>
    public static string? For(BoothHealth? health)
    {
        if (health is null)
        {
            return null;
        }

        var causes = new List<string>();
        // The camera cause always comes first, so the most blocking notice leads the joined line.
        var cameraNotice = Camera(health.Camera, health.CameraProblem);
        if (cameraNotice is not null)
        {
            causes.Add(cameraNotice);
        }

        switch (health.Printer.Level)
        {
            case PrinterLevel.NeedsAttention:
                // A blank or empty reason falls back to the generic wording rather than showing
                // "Printer: ".
                causes.Add(health.Printer.Reason is { Length: > 0 } reason ? $"Printer: {reason}" : PrinterNeedsAttention);
                break;

            case PrinterLevel.NotConnected:
                causes.Add(PrinterNotConnected);
                break;
        }
        if (!health.Online)
        {
            causes.Add(Offline);
        }
        if (health.Disk != DiskLevel.Ok)
        {
            // Invariant culture keeps the decimal point a dot whatever the station's locale; 1.25
            // shows as "1.3" (or "1.2" under banker's rounding).
            var free = health.DiskFreeGb?.ToString("0.0", CultureInfo.InvariantCulture) ?? "?";
            causes.Add(health.Disk == DiskLevel.Full ? $"Disk full: {free} GB free" : $"Low disk: {free} GB free");
        }

        return causes.Count == 0 ? null : string.Join(Separator, causes);
    }

    /// <summary>The camera's own sentence for its state and problem; null when the camera is fine.</summary>
    public static string? Camera(CameraState state, string? problem) => state switch
    {
        CameraState.NoCamera when problem == "cameraInUse" => NoCameraInUse,
        CameraState.NoCamera when problem == "driverMissing" => NoCameraSupport,
        CameraState.Ready when problem == "noCard" => CameraNoCard,
        CameraState.NoCamera => NoCamera,
        CameraState.Starting => CameraStarting,
        CameraState.Reconnecting => CameraReconnecting,
        CameraState.CrashLoop => CameraStopped,
        CameraState.VersionMismatch => CameraReinstall,
        _ => null,
    };
}
