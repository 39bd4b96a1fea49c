/*
 * Runs the bundled ffmpeg executable to pull a single JPEG frame out of a video and place it at a
 * caller-chosen staging path. ExtractFrameAsync first does cheap checks: the binary exists, the
 * source exists, and the staging directory is created. It then takes a slot from a semaphore
 * shared by every call on this instance and tries a frame at 1.0 s, then at 0 s. RunFfmpegAsync
 * maps each failure outcome to a logged null: not started, timed out, nonzero exit, or an empty
 * output file. On success it moves the temp output into the staging path.
 */
using System.Globalization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Services.Media;

namespace SysaVan.Booth.Services.LocalServer;

/// <summary>
/// Real <see cref="IVideoFrameExtractor"/> that spawns the bundled ffmpeg.exe
/// via the shared <see cref="FfmpegProcess"/> lifecycle (capped stderr tail)
/// to grab a single keyframe for the video thumbnail.
/// </summary>
public sealed class FfmpegVideoFrameExtractor : IVideoFrameExtractor, IDisposable
{
    /// <summary>
    /// Used when LocalServer:FfmpegConcurrency is absent; any configured value outside 1..8 makes
    /// the constructor throw.
    /// </summary>
    public const int DefaultConcurrency = 2;

    /// <summary>
    /// Only this many trailing stderr characters are kept, and they are logged only when ffmpeg
    /// exits nonzero.
    /// </summary>
    private const int StderrTailChars = 4096;

    /// <summary>
    /// Applies to each ffmpeg run separately, so one extraction with a retry can take about 20 s
    /// plus any semaphore wait.
    /// </summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(10);

    private readonly string _ffmpegPath;
    /// <summary>
    /// Initial and maximum counts are equal, so at most that many ffmpeg processes from this
    /// instance run at once; further callers queue in WaitAsync.
    /// </summary>
    private readonly SemaphoreSlim _concurrency;
    private readonly TimeSpan _timeout;
    private readonly ILogger _log;
    private bool _disposed;

    public FfmpegVideoFrameExtractor(
        IConfiguration configuration,
        ILogger<FfmpegVideoFrameExtractor> log)
    {
        _log = log;
        _ffmpegPath = FfmpegProcess.BundledPath("ffmpeg.exe");

        var concurrency = configuration.GetValue<int?>("LocalServer:FfmpegConcurrency") ?? DefaultConcurrency;
        if (concurrency is < 1 or > 8)
        {
            throw new ArgumentOutOfRangeException(
                nameof(configuration),
                $"LocalServer:FfmpegConcurrency={concurrency} must be in [1, 8].");
        }

        _concurrency = new SemaphoreSlim(concurrency, concurrency);
        _timeout = DefaultTimeout;
    }

    /// <summary>
    /// Returns the staging path on success or null on a logged failure. Cancellation surfaces as
    /// OperationCanceledException instead of null.
    /// </summary>
    public async Task<string?> ExtractFrameAsync(string sourceFilePath, string stagingPath, CancellationToken ct)
    {
        if (!File.Exists(_ffmpegPath))
        {
            _log.LogWarning(
                "FFmpeg binary missing at {Path}. Run tools/download-ffmpeg.ps1 to stage. Falling back to placeholder.",
                _ffmpegPath);
            return null;
        }

        if (!File.Exists(sourceFilePath))
        {
            _log.LogWarning("FFmpeg extract: source missing at {Path}", sourceFilePath);
            return null;
        }

        // The temp output sits beside stagingPath, so this directory must exist before ffmpeg
        // writes into it.
        Directory.CreateDirectory(Path.GetDirectoryName(stagingPath)!);

        // WaitAsync sits outside the try, so a cancellation while waiting never reaches the
        // finally and never releases a slot it did not take.
        await _concurrency.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Try a frame at 1.0s first; clips shorter than that are retried at 0.
            var firstAttempt = await RunFfmpegAsync(sourceFilePath, stagingPath, seekSeconds: 1.0, ct).ConfigureAwait(false);
            if (firstAttempt is not null)
            {
                return firstAttempt;
            }

            _log.LogInformation("FFmpeg extract at t=1.0 failed for {Path}; retrying at t=0", sourceFilePath);
            // The retry reuses the same temp file name; RunFfmpegAsync deletes any leftover before
            // starting.
            return await RunFfmpegAsync(sourceFilePath, stagingPath, seekSeconds: 0, ct).ConfigureAwait(false);
        }
        finally
        {
            _concurrency.Release();
        }
    }

    private async Task<string?> RunFfmpegAsync(
        string sourceFilePath,
        string stagingPath,
        double seekSeconds,
        CancellationToken ct)
    {
        // Extract into an ffmpeg-only temp file, which we then move into the
        // caller's staging path. ffmpeg never touches the final path.
        string tempOutput = stagingPath + ".extract.jpg";
        // Removing a stale file here stops a previous run's frame from passing the existence and
        // length check below.
        TryDelete(tempOutput);

        FfmpegResult result;
        try
        {
            // -ss before -i: input seek, then write one JPEG frame.
            result = await FfmpegProcess.RunAsync(new FfmpegRun
            {
                Path = _ffmpegPath,
                Arguments =
                [
                    "-nostdin",
                    "-hide_banner",
                    "-loglevel",
                    "error",
                    "-ss",
                    seekSeconds.ToString("0.0", CultureInfo.InvariantCulture),
                    "-i",
                    sourceFilePath,
                    "-frames:v",
                    "1",
                    "-q:v",
                    "3",
                    "-f",
                    "image2",
                    "-y",
                    tempOutput,
                ],
                Timeout = _timeout,
                StderrTailChars = StderrTailChars,
            }, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Partial output is deleted before rethrowing, so ExtractFrameAsync's finally still
            // releases the slot.
            TryDelete(tempOutput);
            throw;
        }

        if (result.End is FfmpegEnd.NotStarted)
        {
            _log.LogWarning(result.StartFailure, "FFmpeg failed to start: {Path}", _ffmpegPath);
            TryDelete(tempOutput);
            return null;
        }

        if (result.End is FfmpegEnd.TimedOut)
        {
            TryDelete(tempOutput);
            _log.LogWarning(
                "FFmpeg timed out after {Timeout}s for {Path}",
                _timeout.TotalSeconds,
                sourceFilePath);
            return null;
        }

        if (result.ExitCode != 0)
        {
            string stderrTail = result.StderrTail.Trim();
            _log.LogWarning(
                "FFmpeg exit={ExitCode} for {Path} seek={Seek}s stderr={Stderr}",
                result.ExitCode,
                sourceFilePath,
                seekSeconds,
                stderrTail);
            TryDelete(tempOutput);
            return null;
        }

        var outputInfo = new FileInfo(tempOutput);
        // ffmpeg can exit 0 without writing a frame, for example when the 1.0 s seek falls past
        // the end of a short clip. Returning null here is what triggers the retry at 0.
        if (!outputInfo.Exists || outputInfo.Length == 0)
        {
            _log.LogWarning(
                "FFmpeg exit=0 but no output frame for {Path} seek={Seek}s",
                sourceFilePath,
                seekSeconds);
            TryDelete(tempOutput);
            return null;
        }

        // Move the decoded frame into the caller's staging path.
        try
        {
            // overwrite replaces any frame already at the staging path.
            File.Move(tempOutput, stagingPath, overwrite: true);
            return stagingPath;
        }
        catch (IOException ex)
        {
            _log.LogWarning(ex, "FFmpeg extract: failed to stage output {Path}", stagingPath);
            TryDelete(tempOutput);
            return null;
        }
    }

    /// <summary>
    /// Swallows every exception so a cleanup failure never replaces the null or rethrow chosen by
    /// the caller.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // ignore
        }
    }

    public void Dispose()
    {
        // A repeated Dispose returns early instead of disposing the semaphore twice.
        if (_disposed)
        {
            return;
        }

        _concurrency.Dispose();
        _disposed = true;
    }
}
