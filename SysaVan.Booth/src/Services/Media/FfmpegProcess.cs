/*
 * Runs an ffmpeg executable under a time limit and the caller's cancellation token, and collects
 * its exit code, its stdout and the tail of its stderr. FfmpegRun describes one run. RunAsync
 * starts the process, can feed stdin while reading stdout, and waits for it to exit. The timeout
 * or the caller's token kills the whole process tree through KillTree. A killed run returns
 * TimedOut with empty output, or throws if the caller cancelled.
 */
using System.Diagnostics;
using System.Text;

namespace SysaVan.Booth.Services.Media;

internal sealed record FfmpegRun
{
    public required string Path { get; init; }
    public required IReadOnlyList<string> Arguments { get; init; }
    public required TimeSpan Timeout { get; init; }
    public int StderrTailChars { get; init; } = 4096;
    public bool ReadStdout { get; init; }
    /// <summary>
    /// Gets the raw stdin stream and the linked token; RunAsync closes stdin afterwards, so the
    /// writer does not have to.
    /// </summary>
    public Func<Stream, CancellationToken, Task>? WriteStdin { get; init; }
    public bool BelowNormalPriority { get; init; }
    /// <summary>
    /// With zero or a negative value, RunAsync does not wait after the kill.
    /// </summary>
    public TimeSpan WaitAfterKill { get; init; }
}

internal static class FfmpegProcess
{
    /// <summary>
    /// Resolves the executable inside tools/ffmpeg under the application's base directory.
    /// </summary>
    public static string BundledPath(string exe)
        => Path.Combine(AppContext.BaseDirectory, "tools", "ffmpeg", exe);

    public static async Task<FfmpegResult> RunAsync(FfmpegRun run, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(run);

        var startInfo = new ProcessStartInfo
        {
            FileName = run.Path,
            RedirectStandardError = true,
            RedirectStandardOutput = run.ReadStdout,
            RedirectStandardInput = run.WriteStdin is not null,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // ArgumentList passes each entry as its own argument, so callers add no quoting.
        foreach (var argument in run.Arguments)
            startInfo.ArgumentList.Add(argument);

        using var process = new Process { StartInfo = startInfo };
        var stderr = new StringBuilder();
        process.ErrorDataReceived += (_, e) =>
        {
            // Every line is appended and the oldest text is trimmed, so the kept text is the last
            // StderrTailChars characters of stderr.
            if (e.Data is not null)
            {
                stderr.AppendLine(e.Data);
                // For example, a buffer of 4100 characters with the default limit loses its 4
                // oldest characters.
                if (stderr.Length > run.StderrTailChars)
                    stderr.Remove(0, stderr.Length - run.StderrTailChars);
            }
        };

        try
        {
            process.Start();
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // An executable that cannot be launched gives a NotStarted result with the exception,
            // rather than an exception thrown to the caller.
            return new FfmpegResult(FfmpegEnd.NotStarted, -1, string.Empty, string.Empty, ex);
        }

        if (run.BelowNormalPriority)
        {
            // Lowering the priority is best effort; if it fails, the process keeps running.
            try { process.PriorityClass = ProcessPriorityClass.BelowNormal; }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        }
        process.BeginErrorReadLine();

        using var timeout = new CancellationTokenSource(run.Timeout);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token);
        var token = linked.Token;

        // The cancellation callback can set this on another thread, so it uses Interlocked and
        // Volatile access.
        var killed = 0;
        using var killRegistration = token.Register(() =>
        {
            if (KillTree(process))
                Interlocked.Exchange(ref killed, 1);
        });
        var scopeEnded = false;

        // Reading starts before stdin is written, so a full output pipe cannot stall ffmpeg while
        // it is still being fed input.
        var stdoutTask = run.ReadStdout
            ? process.StandardOutput.ReadToEndAsync(token)
            : Task.FromResult(string.Empty);

        try
        {
            if (run.WriteStdin is not null)
            {
                try
                {
                    try { await run.WriteStdin(process.StandardInput.BaseStream, token).ConfigureAwait(false); }
                    catch (IOException) { }
                }
                finally
                {
                    // Close whatever the writer wrote even when it faulted — ffmpeg must see EOF
                    // before it can finish.
                    try { process.StandardInput.Close(); } catch (IOException) { }
                }
            }

            await process.WaitForExitAsync(token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            scopeEnded = true;
        }

        string output;
        try
        {
            output = await stdoutTask.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            output = string.Empty;
            scopeEnded = true;
        }
        catch (IOException)
        {
            output = string.Empty;
        }

        // A kill that raced with a normal exit still counts as timed out, because the killed flag
        // is checked too.
        if (!scopeEnded && Volatile.Read(ref killed) != 1)
            return new FfmpegResult(FfmpegEnd.Exited, process.ExitCode, output, stderr.ToString(), null);

        // Calling it again ends the tree if the callback's attempt threw; it does nothing on an
        // exited process.
        KillTree(process);
        if (run.WaitAfterKill > TimeSpan.Zero)
            await WaitForKilledAsync(process, run.WaitAfterKill).ConfigureAwait(false);
        // Caller cancellation takes precedence over the timeout result.
        ct.ThrowIfCancellationRequested();
        return new FfmpegResult(FfmpegEnd.TimedOut, -1, string.Empty, string.Empty, null);
    }

    private static async Task WaitForKilledAsync(Process process, TimeSpan wait)
    {
        using var grace = new CancellationTokenSource(wait);
        try { await process.WaitForExitAsync(grace.Token).ConfigureAwait(false); }
        catch (Exception ex) when (ex is OperationCanceledException or InvalidOperationException) { }
    }

    /// <summary>
    /// Returns false if the process has exited or has no associated process, and true if a kill was
    /// attempted, even when that attempt threw.
    /// </summary>
    private static bool KillTree(Process process)
    {
        try
        {
            if (process.HasExited)
                return false;
            process.Kill(entireProcessTree: true);
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or NotSupportedException or AggregateException)
        {
            return true;
        }
    }
}
