/*
 * Runs the booth's hardware check in a fixed order: camera steps, printer steps, a guest screen
 * capture, then the local address check, each adding steps to one HardwareCheckReport. The camera
 * part starts its own camera supervisor and worker, and stops and disposes them before the printer
 * steps begin. The printer set-up comes from the booth's SQLite database opened read-only, and the
 * camera settings are read straight from the settings file. An exception from any step ends the
 * run with one failed step naming the last step reached, and the report is written to the report
 * folder in every case.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using SysaVan.Booth.Services.Capture;
using SysaVan.Booth.Services.Compositing;
using SysaVan.Booth.Services.LocalServer;
using SysaVan.Booth.Services.Network;
using SysaVan.Booth.Services.Print;
using SysaVan.Booth.Services.Storage;
using SysaVan.CameraWorker.LiveView;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace SysaVan.Booth.Services.Diagnostics;

/// <summary>
/// The booth's hardware check: the camera, the printer, the guest screen and the local address, each a
/// step in a report that is written into the report folder.
/// </summary>
internal static class HardwareCheckRunner
{
    /// <summary>
    /// Matched ordinally, so case-sensitively, against every firewall rule name in
    /// ReadFirewallRule.
    /// </summary>
    internal const string FirewallRuleName = "SysaVan Booth (LAN API)";

    /// <summary>
    /// The steps run one after another, and the same token goes to each step that takes one. The
    /// report is returned even when a step failed, because the failure is recorded as a step rather
    /// than rethrown.
    /// </summary>
    public static async Task<HardwareCheckReport> RunAsync(
        HardwareCheckOptions options,
        IConfiguration config,
        IAppPaths paths,
        ILoggerFactory loggers,
        CancellationToken ct)
    {
        var log = loggers.CreateLogger("HardwareCheck");
        var report = new HardwareCheckReport(AppVersion.Current, DateTimeOffset.Now);
        log.LogInformation("Hardware check: starting; the report goes to {Folder}", options.ReportFolder);
        try
        {
            // CameraStepsAsync stops the camera worker in its own finally, so the printer steps
            // never run alongside it.
            await CameraStepsAsync(report, options, config, paths, loggers, ct);
            await PrinterStepsAsync(report, options, paths, loggers, ct);
            report.Add(await GuestScreenShot.TakeAsync(new WindowsGuestMonitors(), options.ReportFolder, log));
            // The firewall reader and the listener are passed as delegates, so LocalAddressCheck
            // decides when to call them.
            report.Add(await new LocalAddressCheck(
                new NetworkAddressProvider(new LanInterfaceResolver(new SystemNetworkInterfaceEnumerator())),
                new NlmNetworkProfileReader(
                    new ComFirewallProfileReader(loggers.CreateLogger<ComFirewallProfileReader>()),
                    loggers.CreateLogger<NlmNetworkProfileReader>()),
                ReadFirewallRule,
                LocalAddressCheck.ListenAndAnswerAsync).RunAsync(ct));
        }
        catch (Exception e)
        {
            // This also catches OperationCanceledException, so a cancelled run ends as a failed
            // step here instead of propagating.
            log.LogError(e, "Hardware check: a step stopped with an error");
            // Steps[^1] is the last step added. For example, an exception in the printer steps
            // after a full camera run reads "It stopped after \"Boomerang\": …". With no steps
            // yet, it reads "the start".
            report.Add(HardwareCheckStep.Failed("Hardware check", "It stopped after \"" + (report.Steps.Count > 0 ? report.Steps[^1].Name : "the start") + "\": " + e.Message));
        }
        finally
        {
            // Runs on success, failure and cancellation alike. If Write itself throws, the
            // exception leaves RunAsync and the summary below is not logged.
            report.Write(options.ReportFolder);
        }

        // The summary joins each step's name and outcome, for example "Camera found Pass, Live
        // view Pass".
        log.LogInformation("Hardware check: {Result}; {Steps}", report.Passed ? "pass" : "fail",
            string.Join(", ", report.Steps.Select(step => step.Name + " " + step.Outcome)));
        return report;
    }

    /// <summary>SysaVan was already running: the camera body belongs to its session. The report says
    /// so plainly instead of failing on a single-owner error deep inside the driver.</summary>
    public static void WriteRefused(HardwareCheckOptions options)
    {
        // Builds a one-step report without touching the camera, printer or network.
        var report = new HardwareCheckReport(AppVersion.Current, DateTimeOffset.Now);
        report.Add(HardwareCheckStep.Failed("SysaVan closed",
            "SysaVan is open, and the camera takes one program at a time. Quit SysaVan from its tray menu, then run the check again"));
        try
        {
            // IO and access errors are swallowed, so the result is no file and no error. Other
            // exceptions still propagate.
            report.Write(options.ReportFolder);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>The camera body: camera found, then live view, three photos, video and boomerang. Skipped
    /// when the practice camera is set or no camera is found.</summary>
    private static async Task CameraStepsAsync(
        HardwareCheckReport report,
        HardwareCheckOptions options,
        IConfiguration config,
        IAppPaths paths,
        ILoggerFactory loggers,
        CancellationToken ct)
    {
        // A non-empty FakeCameraFolder means the practice camera; null or empty means a real
        // camera.
        var workerOptions = CameraWorkerOptions.From(config, paths);
        if (!string.IsNullOrEmpty(workerOptions.FakeCameraFolder))
        {
            // This step is marked Failed rather than Skipped, so a run on the practice camera
            // shows a failure. The four filmed steps are still listed so the report always names
            // all five camera steps.
            report.Add(HardwareCheckStep.Failed("Camera found",
                "The practice camera is set (Capture:FakeCameraFolder = " + workerOptions.FakeCameraFolder + "): no real camera is checked"));
            report.Add(HardwareCheckStep.Skipped("Live view", "no real camera"));
            report.Add(HardwareCheckStep.Skipped("Three photos", "no real camera"));
            report.Add(HardwareCheckStep.Skipped("Video", "no real camera"));
            report.Add(HardwareCheckStep.Skipped("Boomerang", "no real camera"));
            return;
        }

        // The same signal goes to the supervisor and to CameraCheck, which links the check to the
        // worker that the supervisor runs.
        var signal = new CameraControlSignal();
        var supervisor = new CameraSupervisor(signal,
            new CameraWorkerLauncher(workerOptions, TimeProvider.System, loggers.CreateLogger<CameraWorkerLauncher>()),
            TimeProvider.System, loggers.CreateLogger<CameraSupervisor>());
        await supervisor.StartAsync(ct);
        // The using declaration disposes the composer at the end of the method, after the finally
        // below has stopped the camera.
        using var clips = new VideoClipComposer(loggers.CreateLogger<VideoClipComposer>());
        var log = loggers.CreateLogger<CameraCheck>();
        // The factory opens a new LiveViewReader for each name it is given, and disposing the
        // wrapper disposes that reader.
        var camera = new CameraCheck(
            signal,
            name => new SharedMemoryLiveViewFrames(LiveViewReader.Open(name)),
            TimeProvider.System, clips, ReadCameraSettings(paths, log),
            new CaptureStaging(paths, loggers.CreateLogger<CaptureStaging>()), log);
        try
        {
            var find = await camera.FindAsync(ct);
            report.Add(find);
            // Only a Pass goes on to the filmed steps. Any other outcome adds the same four step
            // names as Skipped.
            if (find.Outcome == HardwareCheckOutcome.Pass)
            {
                report.Add(await camera.LiveViewAsync(ct));
                report.Add(await camera.PhotosAsync(options.ReportFolder, ct));
                report.Add(await camera.VideoAsync(options.ReportFolder, ct));
                report.Add(await camera.BoomerangAsync(options.ReportFolder, ct));
            }
            else
            {
                report.Add(HardwareCheckStep.Skipped("Live view", "no camera"));
                report.Add(HardwareCheckStep.Skipped("Three photos", "no camera"));
                report.Add(HardwareCheckStep.Skipped("Video", "no camera"));
                report.Add(HardwareCheckStep.Skipped("Boomerang", "no camera"));
            }
        }
        finally
        {
            // The camera check stops first, then the supervisor. The supervisor gets
            // CancellationToken.None so shutdown still completes when ct is already cancelled.
            await camera.StopAsync();
            await supervisor.StopAsync(CancellationToken.None);
            await supervisor.DisposeAsync();
        }
    }

    /// <summary>The printer: its status, then one test grid. Skipped when the booth's printer set-up
    /// can't be read.</summary>
    private static async Task PrinterStepsAsync(
        HardwareCheckReport report,
        HardwareCheckOptions options,
        IAppPaths paths,
        ILoggerFactory loggers,
        CancellationToken ct)
    {
        IReadOnlyList<PrinterConfig> printers;
        try
        {
            // Reads DataDirectory/sysavan.db and lists only the enabled printers.
            printers = new PrinterConfigRepository(new ReadOnlyDeviceDatabase(Path.Combine(paths.DataDirectory, "sysavan.db"))).ListEnabled();
        }
        catch (Microsoft.Data.Sqlite.SqliteException e)
        {
            // Only SqliteException is handled here. Any other exception reaches RunAsync's catch
            // and ends the whole check.
            report.Add(HardwareCheckStep.Failed("Printer status", "The booth's printer set-up can't be read: " + e.Message));
            report.Add(HardwareCheckStep.Skipped("One print", "no printer set-up"));
            return;
        }

        var printer = new PrinterCheck(
            printers,
            new SystemPrintingSpoolerGateway(loggers.CreateLogger<SystemPrintingSpoolerGateway>()),
            new GdiPrintJobSubmitter(),
            static config => TestGridGenerator.Render(config, 300),
            TimeProvider.System);
        report.Add(printer.Status());
        // NoPrint and the chosen printer name are passed straight to PrintAsync.
        report.Add(await printer.PrintAsync(options.NoPrint, options.Printer, ct));
    }

    /// <summary>
    /// Reads only the camera block of the booth's settings file; a missing, unreadable or empty file
    /// gives the defaults.
    /// </summary>
    private static SysaVan.Booth.Models.CameraSettings ReadCameraSettings(IAppPaths paths, ILogger log)
    {
        try
        {
            // A missing file returns the defaults without logging a warning.
            if (!File.Exists(paths.SettingsBlobPath))
            {
                return SysaVan.Booth.Models.CameraSettings.Defaults;
            }

            using var stream = File.OpenRead(paths.SettingsBlobPath);
            // Uses the settings store's own read options, so the file is parsed as the booth
            // parses it. A null document or a null Camera block falls back to the defaults.
            return JsonSerializer.Deserialize<SysaVan.Booth.Models.BoothSettings>(stream, JsonFileSettingsStore._readOptions)?.Camera
                ?? SysaVan.Booth.Models.CameraSettings.Defaults;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            // Exception types outside these three are not caught and propagate to the caller.
            log.LogWarning(e, "Hardware check: the booth's camera settings can't be read; the filmed steps go with the defaults");
            return SysaVan.Booth.Models.CameraSettings.Defaults;
        }
    }

    /// <summary>
    /// The booth's database opened read-only and without pooling: the check only reads the printer set-up.
    /// </summary>
    private sealed class ReadOnlyDeviceDatabase(string path) : IDeviceDatabase
    {
        public string DatabasePath => path;

        public SqliteConnection OpenConnection()
        {
            // Pooling is off, so disposing the connection closes the file instead of keeping it
            // open in a pool. Each call opens a new connection that the caller owns and must
            // dispose.
            var connection = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = path,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false
            }.ToString());
            connection.Open();
            return connection;
        }
    }

    /// <summary>The shared live-view reader over a finder slot's memory map.</summary>
    private sealed class SharedMemoryLiveViewFrames(LiveViewReader reader) : ILiveViewFrames
    {
        public long FrameNumber => reader.FrameNumber;

        public void Dispose() => reader.Dispose();
    }

    /// <summary>Whether the Windows Firewall has the booth's rule, answered through the firewall's own
    /// COM: an enabled rule by that name for a current profile and this program, else such a rule for
    /// another program, else none; unknown when the firewall can't be asked.</summary>
    private static FirewallRule ReadFirewallRule()
    {
        try
        {
            // With throwOnError false, an unregistered ProgID gives null instead of an exception,
            // and the result is Unknown.
            var type = Type.GetTypeFromProgID("HNetCfg.FwPolicy2", throwOnError: false);
            if (type == null)
            {
                return new FirewallRule(FirewallRuleState.Unknown, null);
            }

            dynamic connection = Activator.CreateInstance(type)
                ?? throw new COMException("HNetCfg.FwPolicy2 could not be created");
            // CurrentProfileTypes is a bit mask. A rule counts when its Profiles shares any bit
            // with it, for example a current mask of 2 and a rule mask of 3.
            int profiles = (int)connection.CurrentProfileTypes;
            var program = Environment.ProcessPath;
            string? seen = null;
            foreach (dynamic rule in connection.Rules)
            {
                if (!string.Equals((string)rule.Name, FirewallRuleName, StringComparison.Ordinal))
                {
                    continue;
                }

                // Rules with the right name that are disabled or outside the current profiles are
                // ignored and can only lead to Off.
                if ((bool)rule.Enabled && ((int)rule.Profiles & profiles) != 0)
                {
                    var applicationName = (string)rule.ApplicationName;
                    // Compared case-insensitively with this process's path. The first matching
                    // rule returns On at once, ending the scan.
                    if (string.Equals(applicationName, program, StringComparison.OrdinalIgnoreCase))
                    {
                        return new FirewallRule(FirewallRuleState.On, applicationName);
                    }

                    // Keeps the first other program's path. For example, with two matching rules
                    // for other programs, the first one in enumeration order is reported.
                    seen ??= applicationName;
                }
            }

            return seen != null
                ? new FirewallRule(FirewallRuleState.OtherProgram, seen)
                : new FirewallRule(FirewallRuleState.Off, null);
        }
        catch (Exception e) when (e is COMException
            or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException or InvalidCastException)
        {
            return new FirewallRule(FirewallRuleState.Unknown, null);
        }
    }
}
