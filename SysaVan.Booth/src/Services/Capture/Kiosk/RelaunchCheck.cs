/*
 * Runs when the scheduled task launches the program with its task argument, and checks conditions
 * in a fixed order. It first looks for the booth's single-instance mutex and the installer's
 * mutex, then for the operator's clean-exit flag file. It then checks whether the booth database
 * has an active event and whether that event's manifest marks it as capture, and starts a new copy
 * of the program only when every check passes. MarkCleanExit and ClearCleanExit write and remove
 * the flag the check reads. The database is opened read-only and the manifest is only read, so the
 * check itself writes nothing there.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Data.Sqlite;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services.Storage;

namespace SysaVan.Booth.Services.Capture.Kiosk;

/// <summary>Restarts the capture screen after the PC came back on its own.
///
/// <para>Windows updates run at night while the booth computer is left on.
/// When the update finishes it reboots on its own and the scheduled task
/// starts the program again.</para>
///
/// <para>The booth is only brought back when it is not already running, no
/// setup is in progress, the operator did not close it themselves, and an
/// active event is one the booth runs as capture.</para>
/// </summary>
public static class RelaunchCheck
{
    /// <summary>The argument the scheduled task's own action passes, and
    /// nothing else does.</summary>
    public const string TaskArgument = "--relaunch-if-active";

    /// <summary>The argument the relaunch passes, so the new copy does
    /// not do the whole check again.</summary>
    public const string RelaunchedArgument = "--relaunched";

    /// <summary>The mutex the installer holds across an update — shared with
    /// the installer's own constant, which a launch cannot reference: it is a
    /// separate project.</summary>
    public const string SetupMutexName = "SysaVanSetup";

    /// <summary>Whether the scheduled task started this copy.</summary>
    public static bool IsTaskStart(IReadOnlyList<string> args) => Has(args, TaskArgument);

    /// <summary>Whether this copy is the one a relaunch started, and must
    /// therefore not do the check again.</summary>
    public static bool IsRelaunched(IReadOnlyList<string> args) => Has(args, RelaunchedArgument);

    /// <summary>Handles a task start and says whether it did, so the caller
    /// returns: a task start does not go on to be the booth.</summary>
    public static bool RunForTask(IReadOnlyList<string> args, string? singleInstanceMutexName) =>
        RunForTask(args, singleInstanceMutexName,
            Environment.GetEnvironmentVariable("SYSAVAN_DATA_DIR"), SetupMutexName, StartBooth);

    /// <summary>
    /// Takes the data directory variable, the setup mutex name and the start action as parameters,
    /// so the same flow can run with values other than the public overload's.
    /// </summary>
    internal static bool RunForTask(IReadOnlyList<string> args, string? singleInstanceMutexName,
        string? dataDirectoryVariable, string setupMutexName, Action startBooth)
    {
        if (!IsTaskStart(args))
        {
            // Not a task start: the caller carries on as the booth.
            return false;
        }

        try
        {
            // The data directory this launch points at, so the check reads the
            // same session and the same mutex names the booth would use.
            var isolated = SideBySideInstance.DataDirectoryOverride(dataDirectoryVariable);
            var paths = new AppPaths(isolated);
            // Only the Relaunch outcome starts the booth; every other decision ends the task start
            // without doing anything further.
            if (Decide(paths.DataDirectory,
                    SideBySideInstance.ObjectName(singleInstanceMutexName, isolated), setupMutexName)
                is RelaunchDecision.Relaunch)
            {
                startBooth();
            }
        }
        catch (Exception)
        {
            // This runs before the booth has an error handler; a check that
            // fails simply leaves the booth unstarted.
        }

        // True whenever the task argument was present, whether the booth was started or declined
        // or the check threw, so the caller never goes on as the booth itself.
        return true;
    }

    /// <summary>What the task start should do with a booth that is not running.</summary>
    public static RelaunchDecision Decide(string dataDirectory, string? singleInstanceMutexName, string? setupMutexName)
    {
        // The mutex checks come first: a running booth or an installer in the middle of an update
        // ends the check before any file or database is read.
        if (MutexExists(singleInstanceMutexName))
        {
            return RelaunchDecision.AlreadyRunning;
        }

        if (MutexExists(setupMutexName))
        {
            return RelaunchDecision.SetupRunning;
        }

        // A close the operator asked for is not what a restart is for,
        // whatever the database says.
        if (File.Exists(CleanExitPath(dataDirectory)))
        {
            return RelaunchDecision.CleanExit;
        }

        // Null when the database file is missing or no session is active, and both are reported as
        // NoActiveSession.
        var activeEvent = ActiveEventId(dataDirectory);
        if (activeEvent is null)
        {
            return RelaunchDecision.NoActiveSession;
        }

        // A booth put on Share Event or Printing Queue is not taken back to
        // capture after the night's reboot.
        if (!RunsAsCapture(dataDirectory, activeEvent))
        {
            // Any event that is not capture lands here, including one whose manifest is missing or
            // unreadable.
            return RelaunchDecision.ShareEvent;
        }

        return RelaunchDecision.Relaunch;
    }

    /// <summary>Writes the mark that says the operator closed the booth.</summary>
    public static void MarkCleanExit(string dataDirectory) =>
        File.WriteAllText(CleanExitPath(dataDirectory), string.Empty);

    /// <summary>Removes the mark and says whether the flag is gone.
    ///
    /// <para>A delete that fails with an I/O or access error returns false
    /// rather than claiming the mark was cleared; what to do about it is the
    /// caller's decision.</para>
    /// </summary>
    public static bool ClearCleanExit(string dataDirectory)
    {
        try
        {
            // File.Delete does not throw when the file is absent, so a missing flag also counts as
            // cleared and returns true.
            File.Delete(CleanExitPath(dataDirectory));
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static string CleanExitPath(string dataDirectory) => Path.Combine(dataDirectory, CleanExitFileName);

    /// <summary>The file whose presence means the operator closed the booth
    /// themselves, and the restart must not take it back.</summary>
    public const string CleanExitFileName = "clean-exit.flag";

    private static bool Has(IReadOnlyList<string> args, string argument) =>
        args.Any(arg => string.Equals(arg, argument, StringComparison.OrdinalIgnoreCase));

    private static bool MutexExists(string? name)
    {
        try
        {
            if (Mutex.TryOpenExisting(name!, out var mutex))
            {
                // Only the mutex's existence matters; the opened handle is released at once so the
                // check does not keep the mutex alive.
                mutex.Dispose();
                return true;
            }

            return false;
        }
        catch (UnauthorizedAccessException)
        {
            // Somebody owns it in a way this token cannot open — which is the
            // other copy being there, not the booth being free.
            return true;
        }
    }

    /// <summary>The booth's active event, read straight from its own database.
    ///
    /// <para>That database is missing on a first run, and the read must not
    /// create it just to ask whether capture is there.</para>
    /// </summary>
    private static string? ActiveEventId(string dataDirectory)
    {
        var databasePath = Path.Combine(dataDirectory, "sysavan.db");
        if (!File.Exists(databasePath))
        {
            return null;
        }

        // A null from GetActive means no active session, and null is returned for it.
        var repository = new EventSessionRepository(new ReadOnlyDatabase(databasePath));
        return repository.GetActive()?.EventId;
    }

    /// <summary>Whether the activated event is one the booth runs as capture,
    /// read from the event's own manifest.</summary>
    private static bool RunsAsCapture(string dataDirectory, string eventId)
    {
        var manifestPath = Path.Combine(dataDirectory, "sync", "events", eventId, "manifest.json");
        if (!File.Exists(manifestPath))
        {
            return false;
        }

        try
        {
            var manifest = System.Text.Json.JsonSerializer.Deserialize<SyncManifest>(
                File.ReadAllBytes(manifestPath), SyncJsonOptions.Default);
            // The manifest must deserialize to a non-null value with exactly this schema version,
            // and its effective event type must be Capture; anything else reads as not capture.
            return manifest is { SchemaVersion: 10 }
                && EffectiveEventType.Of(manifest) == EventType.Capture;
        }
        catch (Exception exception) when (exception
            is System.Text.Json.JsonException or IOException or UnauthorizedAccessException)
        {
            // An event that cannot be read is not taken back to capture.
            return false;
        }
    }

    private static void StartBooth()
    {
        // Without a known path to this executable there is nothing to start, and the relaunch is
        // silently skipped.
        var path = Environment.ProcessPath;
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        // The relaunched copy inherits this process's priority, so raise it
        // to normal first.
        try
        {
            using var self = Process.GetCurrentProcess();
            self.PriorityClass = ProcessPriorityClass.Normal;
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception
            or InvalidOperationException)
        {
            // The priority is polish. The relaunch is not.
        }

        // The new copy gets only the relaunched argument, not the task argument, so it starts as
        // the booth instead of repeating the check. It is started directly rather than through the
        // shell, in the application's base directory.
        var info = new ProcessStartInfo(path, RelaunchedArgument)
        {
            UseShellExecute = false,
            WorkingDirectory = AppContext.BaseDirectory,
        };

        // Disposing releases this process's handle to the child; the child keeps running.
        Process.Start(info)?.Dispose();
    }

    /// <summary>The booth database, opened read-only: the check only asks a
    /// question and must never change or create anything.</summary>
    private sealed class ReadOnlyDatabase : IDeviceDatabase
    {
        private readonly string _connectionString;

        public ReadOnlyDatabase(string path)
        {
            DatabasePath = path;
            // Read-only mode opens the existing file without creating it or writing to it. With
            // pooling off, no cached connection stays open on the file after the check.
            _connectionString = new SqliteConnectionStringBuilder
            {
                DataSource = path,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false,
                DefaultTimeout = 5,
            }.ToString();
        }

        public string DatabasePath { get; }

        public SqliteConnection OpenConnection()
        {
            var connection = new SqliteConnection(_connectionString);
            connection.Open();
            return connection;
        }
    }
}
