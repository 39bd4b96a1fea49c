using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SysaVan.CameraWorker.Ipc;

namespace SysaVan.Booth.Services.Capture;

// Launches and supervises the SysaVan.CameraWorker process.
// It owns process lifetime only; command/event semantics live in the worker.
internal sealed class CameraWorkerLauncher : ICameraWorkerLauncher
{
    // The worker connects as soon as it has opened the camera, so a long wait means it's wedged.
    public static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);

    private readonly CameraWorkerOptions _options;
    private readonly TimeProvider _time;
    private readonly ILogger<CameraWorkerLauncher> _log;

    public CameraWorkerLauncher(
        IConfiguration configuration, IAppPaths appPaths, TimeProvider time, ILogger<CameraWorkerLauncher> log)
        : this(CameraWorkerOptions.From(configuration, appPaths), time, log)
    {
    }

    internal CameraWorkerLauncher(CameraWorkerOptions options, TimeProvider time, ILogger<CameraWorkerLauncher> log)
    {
        _options = options;
        _time = time;
        _log = log;
    }

    /// <summary>
    /// Owns the pipe and process until it returns; on any failure or cancellation it kills the
    /// worker and disposes both before rethrowing, so a failed launch leaves nothing running.
    /// </summary>
    public async Task<ICameraWorkerConnection> LaunchAsync(CancellationToken cancellationToken)
    {
        // The pipe exists before the process, so the handshake can't race the worker's own startup.
        string pipeName = CameraPipe.NewName();
        NamedPipeServerStream pipe = CameraPipe.CreateServer(pipeName);
        Process process = new() { StartInfo = BuildStartInfo(_options, pipeName) };

        process.ErrorDataReceived += (_, e) => LogWorkerLine(e.Data);
        try
        {
            process.Start();
            // Reading starts only after Start; lines arrive on a pool thread, so the handler
            // mustn't touch UI state.
            process.BeginErrorReadLine();
            _log.LogInformation("Camera worker started (pid {Pid}, {Camera})",
                process.Id, _options.FakeCameraFolder is null ? "camera" : $"fake camera on {_options.FakeCameraFolder}");

            // A worker that can't open its camera dies without ever connecting, so the handshake
            // has to give up promptly when it exits rather than waiting out the timeout.
            Task exited = process.WaitForExitAsync(CancellationToken.None);
            using CancellationTokenSource timeout = new(ConnectTimeout, _time);
            using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
            // Both the caller's token and the ten-second timeout cancel this wait; which of them
            // fired decides the exception type below.
            Task connecting = pipe.WaitForConnectionAsync(linked.Token);

            // WhenAny returns the exited task only when the worker ended first; if both are
            // complete the connect still wins when it finished earlier.
            if (await Task.WhenAny(connecting, exited).ConfigureAwait(false) == exited)
            {
                // Stop waiting for a client that will never come, then surface the exit cleanly
                // rather than the disposal-flavoured errors a cancelled connect would produce.
                await linked.CancelAsync().ConfigureAwait(false);
                // The cancelled connect must be awaited so its exception is observed here rather
                // than surfacing as an unobserved task fault.
                await ObserveAsync(connecting).ConfigureAwait(false);
                throw new IOException($"The camera worker exited with code {process.ExitCode} before it connected");
            }

            try
            {
                // A connect that was cancelled by the caller's token propagates as
                // OperationCanceledException; only the timeout's cancellation becomes a
                // TimeoutException.
                await connecting.ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                throw new TimeoutException($"The camera worker didn't connect within {ConnectTimeout.TotalSeconds:0} s");
            }

            // Ownership of the process, pipe and exit task passes to the connection here, so the
            // catch below no longer applies.
            return new CameraWorkerConnection(process, pipe, exited, _log);
        }
        catch
        {
            // Kill comes before Dispose because a disposed Process can no longer be queried or
            // killed.
            KillQuietly(process, _log);
            process.Dispose();
            await pipe.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Arguments go through ArgumentList so folder paths with spaces reach the worker as single
    /// arguments without manual quoting.
    /// </summary>
    internal static ProcessStartInfo BuildStartInfo(CameraWorkerOptions options, string pipeName)
    {
        ProcessStartInfo start = new(options.WorkerPath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true,
            WorkingDirectory = Path.GetDirectoryName(options.WorkerPath) ?? AppContext.BaseDirectory,
        };

        start.ArgumentList.Add("--pipe");
        start.ArgumentList.Add(pipeName);

        if (options.FakeCameraFolder is { } folder)
        {
            start.ArgumentList.Add("--fake");
            start.ArgumentList.Add(folder);
        }
        if (options.StagingFolder is { } staging)
        {
            start.ArgumentList.Add("--staging");
            start.ArgumentList.Add(staging);
        }
        return start;
    }

    /// <summary>
    /// Kills the whole tree so helpers the worker started don't outlive it; an access failure is
    /// logged, not thrown, since this runs on cleanup paths.
    /// </summary>
    internal static void KillQuietly(Process process, ILogger log)
    {
        try
        {
            if (!process.HasExited) process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException)
        {
            // Already exited: nothing to kill.
        }
        catch (Win32Exception ex)
        {
            log.LogWarning(ex, "Couldn't kill the camera worker");
        }
    }

    private void LogWorkerLine(string? line)
    {
        // The null line marks end of stream and blank lines carry nothing, so both are dropped.
        if (string.IsNullOrWhiteSpace(line)) return;

        // Worker errors and warnings are raised to warnings here; everything else is information.
        if (line.Contains("[ERR]", StringComparison.Ordinal) || line.Contains("[WRN]", StringComparison.Ordinal))
            _log.LogWarning("Camera worker: {Line}", line);
        else
            _log.LogInformation("Camera worker: {Line}", line);
    }

    /// <summary>
    /// Swallows only the two failures a dying worker causes; any other exception still propagates.
    /// </summary>
    private static async Task ObserveAsync(Task task)
    {
        try
        {
            await task.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The wait was cancelled because the worker exited: expected.
        }
        catch (IOException)
        {
            // The pipe went away while we were waiting on it: the worker's gone.
        }
    }
}
