/*
 * Makes watermarked copies of images and videos and keeps them on disk so later requests reuse the
 * file. GetOrCreateAsync maps the content type to an output extension and returns a file already
 * at the target path. Otherwise it shares one running task per target path through a concurrent
 * dictionary, and a continuation drops the entry when that task ends. Images are loaded with
 * ImageSharp, upright-oriented, marked and re-encoded; videos are probed for size, a mark PNG is
 * rendered at the output size, and ffmpeg overlays it, one encode at a time behind a semaphore.
 * Every writer saves to a staging file and then moves it onto the target, so the existence checks
 * only see finished files.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Services.LocalMediaKey;
using SysaVan.Booth.Services.LocalServer;
using SysaVan.Booth.Services.Media;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Processing;

namespace SysaVan.Booth.Services.Imaging;

/// <summary>
/// Puts the trial watermark on copies of the originals and keeps those copies
/// on disk, so each one is made once.
///
/// A request either finds the stamped file or waits for the single stamp in
/// progress for that target; it never starts a second one for the same file.
/// </summary>
public sealed class TrialStampService : ITrialStampService, IDisposable
{
    /// <summary>
    /// JPEG quality shared by stamped thumbnails and stamped full images.
    /// </summary>
    private const int StampedJpegQuality = 90;
    /// <summary>
    /// Upper bound on one ffmpeg run; when it is reached, RunFfmpegAsync logs it and reports
    /// failure.
    /// </summary>
    private static readonly TimeSpan _videoTimeout = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Cap in pixels on the longer side of a stamped video; VideoOutputSize scales down to it and
    /// never up.
    /// </summary>
    internal const int VideoMaxLongEdge = 1920;
    /// <summary>
    /// How many trailing characters of ffmpeg's stderr are kept for the failure log.
    /// </summary>
    private const int StderrTailChars = 4096;

    /// <summary>
    /// Keyed by target path, compared ordinally. A caller that arrives while a stamp runs gets the
    /// same task instead of starting a new one.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task<StampedFile?>> _inFlight = new(StringComparer.Ordinal);
    /// <summary>
    /// One permit, so video encodes run one after another across all callers; image stamps never
    /// take it.
    /// </summary>
    private readonly SemaphoreSlim _videoGate = new(1, 1);
    private readonly IAppPaths _paths;
    private readonly IFfprobeDimensionExtractor _probe;
    private readonly ILogger<TrialStampService> _log;
    private readonly string _ffmpegPath;

    /// <summary>
    /// Uses the bundled ffmpeg; the internal overload below accepts any executable path.
    /// </summary>
    public TrialStampService(
        IAppPaths paths,
        IFfprobeDimensionExtractor probe,
        ILogger<TrialStampService> log)
        : this(paths, probe, log, FfmpegProcess.BundledPath("ffmpeg.exe"))
    {
    }

    internal TrialStampService(
        IAppPaths paths,
        IFfprobeDimensionExtractor probe,
        ILogger<TrialStampService> log,
        string ffmpegPath)
    {
        _paths = paths;
        _probe = probe;
        _log = log;
        _ffmpegPath = ffmpegPath;
    }

    /// <summary>
    /// Every copy made through GetOrCreateAsync lives under this folder, which DeleteAll removes
    /// whole.
    /// </summary>
    internal static string Root(IAppPaths paths) => Path.Combine(paths.DataDirectory, "trial");

    /// <summary>
    /// Returns null for types that are not stamped and when a stamp fails. After a failure no file
    /// exists and the dictionary entry is gone, so the next call tries again.
    /// </summary>
    public Task<StampedFile?> GetOrCreateAsync(
        string eventId, string localMediaKey, string sourcePath, string contentType, CancellationToken ct)
    {
        var extension = OutputExtension(contentType);
        if (extension is null)
        {
            return Task.FromResult<StampedFile?>(null);
        }

        // The target depends on event, key and extension only, not on sourcePath.
        var target = TargetPath(eventId, localMediaKey, extension);
        // Fast path: a finished copy is served without touching the in-flight table.
        if (File.Exists(target))
        {
            return Task.FromResult<StampedFile?>(new StampedFile(target, ContentTypeFor(extension)));
        }

        var task = _inFlight.GetOrAdd(target, _ => Task.Run(() => StampAsync(sourcePath, contentType, target, extension)));
        // Runs whether the stamp returns or faults; a later request then finds the file or, after
        // a failure, starts a fresh stamp.
        _ = task.ContinueWith(_ => _inFlight.TryRemove(target, out _), TaskScheduler.Default);

        // WaitAsync abandons this wait without stopping the stamp: Task.Run itself cannot
        // be cancelled.
        return task.WaitAsync(ct);
    }

    /// <summary>
    /// Writes the stamped thumbnail beside the clean one, for example "x/ab.jpg" becomes
    /// "x/ab.trial.jpg". This path does not go through the in-flight table.
    /// </summary>
    public async Task<string?> StampThumbnailAsync(string cleanThumbnailPath, CancellationToken ct)
    {
        var extension = Path.GetExtension(cleanThumbnailPath);
        var target = Path.ChangeExtension(cleanThumbnailPath, ".trial" + extension);
        if (File.Exists(target))
        {
            return target;
        }

        var staging = target + ".tmp";
        try
        {
            using var image = await Image.LoadAsync(cleanThumbnailPath, ct).ConfigureAwait(false);
            TrialMark.Apply(image);

            // Only a .gif keeps its format; any other extension is written with the JPEG encoder
            // while the file name keeps its extension.
            if (string.Equals(extension, ".gif", StringComparison.OrdinalIgnoreCase))
            {
                await image.SaveAsync(staging, new GifEncoder(), ct).ConfigureAwait(false);
            }
            else
            {
                await image.SaveAsync(staging, new JpegEncoder { Quality = StampedJpegQuality }, ct).ConfigureAwait(false);
            }

            // The move happens only after a complete save, so the File.Exists check above never
            // returns a half-written file.
            File.Move(staging, target, overwrite: true);
            return target;
        }
        catch (OperationCanceledException)
        {
            TryDelete(staging);
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure is logged and returns null, leaving no staging file behind.
            _log.LogWarning(ex, "TRIAL_STAMP_FAILED thumbnail {Path}", cleanThumbnailPath);
            TryDelete(staging);
            return null;
        }
    }

    public void DeleteAll()
    {
        TryDeleteDirectory(Root(_paths));

        // Stamped thumbnails sit next to their clean copies in the thumbnail cache.
        var cache = _paths.ThumbnailsCacheDirectory;
        if (!Directory.Exists(cache))
        {
            return;
        }

        try
        {
            // The pattern matches the names StampThumbnailAsync builds, with ".trial." before the
            // extension.
            foreach (var path in Directory.EnumerateFiles(cache, "*.trial.*", SearchOption.AllDirectories))
            {
                TryDelete(path);
            }
        }
        catch (IOException ex)
        {
            // An IOException stops the sweep part-way; files already removed stay removed.
            _log.LogWarning(ex, "Could not sweep stamped thumbnails under {Path}", cache);
        }
    }

    /// <summary>
    /// Runs on the thread pool under Task.Run. An exception inside the try is logged and becomes a
    /// null result rather than a faulted task.
    /// </summary>
    private async Task<StampedFile?> StampAsync(string sourcePath, string contentType, string target, string extension)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var stopwatch = Stopwatch.StartNew();
        try
        {
            // The extension comes from OutputExtension: ".mp4" takes the ffmpeg path, ".gif" stays
            // GIF, and ".jpg" is encoded as JPEG.
            var stamped = extension switch
            {
                ".mp4" => await StampVideoAsync(sourcePath, target).ConfigureAwait(false),
                ".gif" => await StampImageAsync(sourcePath, target, new GifEncoder()).ConfigureAwait(false),
                _ => await StampImageAsync(sourcePath, target, new JpegEncoder { Quality = StampedJpegQuality }).ConfigureAwait(false),
            };
            if (!stamped)
            {
                return null;
            }

            // The elapsed time includes any wait for the video gate.
            _log.LogInformation("Trial stamp made for {Path} in {Ms} ms", sourcePath, stopwatch.ElapsedMilliseconds);
            return new StampedFile(target, ContentTypeFor(extension));
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "TRIAL_STAMP_FAILED {Path} ({ContentType})", sourcePath, contentType);
            return null;
        }
    }

    /// <summary>
    /// Takes no cancellation token. The finally always clears the staging file, which after a
    /// successful move no longer exists, so TryDelete does nothing then.
    /// </summary>
    private static async Task<bool> StampImageAsync(string sourcePath, string target, SixLabors.ImageSharp.Formats.IImageEncoder encoder)
    {
        var staging = target + ".tmp";
        try
        {
            using var image = await Image.LoadAsync(sourcePath).ConfigureAwait(false);

            // The original's rotation is baked into the pixels before the mark goes on,
            // so the stamped copy shows upright.
            image.Mutate(static context => context.AutoOrient());
            TrialMark.Apply(image);
            await image.SaveAsync(staging, encoder).ConfigureAwait(false);

            File.Move(staging, target, overwrite: true);
            return true;
        }
        finally
        {
            TryDelete(staging);
        }
    }

    private async Task<bool> StampVideoAsync(string sourcePath, string target)
    {
        // Checked before the gate, so a missing binary never holds up other encodes.
        if (!File.Exists(_ffmpegPath))
        {
            _log.LogWarning("TRIAL_STAMP_FAILED ffmpeg missing at {Path}", _ffmpegPath);
            return false;
        }

        // One encode at a time.
        await _videoGate.WaitAsync().ConfigureAwait(false);
        // Both temporary files sit beside the target and are removed in the finally on every exit.
        var markPath = target + ".mark.png";
        var staging = target + ".tmp.mp4";
        try
        {
            // Not cancellable, like the rest of the shared stamp, because it is not tied to any
            // single request.
            var (width, height) = await _probe.ProbeAsync(sourcePath, CancellationToken.None).ConfigureAwait(false);
            // A non-positive size is treated as unreadable; the finally still releases the gate.
            if (width <= 0 || height <= 0)
            {
                _log.LogWarning("TRIAL_STAMP_FAILED could not read video size for {Path}", sourcePath);
                return false;
            }

            // Scaling to fit shrinks the burn-in as well as the picture, so it
            // is rendered at the size it will be seen at rather than stretched.
            var (outputWidth, outputHeight) = VideoOutputSize(width, height);

            using (var mark = TrialMark.Render(outputWidth, outputHeight))
            {
                await mark.SaveAsync(markPath, new PngEncoder()).ConfigureAwait(false);
            }

            // Success needs exit code 0 and a non-empty staging file; anything else leaves the
            // target untouched.
            if (!await RunFfmpegAsync(VideoArguments(sourcePath, markPath, staging, outputWidth, outputHeight), sourcePath).ConfigureAwait(false)
                || !File.Exists(staging) || new FileInfo(staging).Length == 0)
            {
                return false;
            }

            File.Move(staging, target, overwrite: true);
            return true;
        }
        finally
        {
            TryDelete(markPath);
            TryDelete(staging);
            // Released in the finally, so a return or a throw still frees the gate for the next
            // video.
            _videoGate.Release();
        }
    }

    // The source is scaled, the mark is overlaid on the scaled frame, and the
    // display-matrix side data is dropped so no player rotates the result again.
    // Output is H.264 through libopenh264 in yuv420p, with AAC audio when there is any.
    internal static IReadOnlyList<string> VideoArguments(string sourcePath, string markPath, string outputPath, int width, int height) =>
        [
            "-nostdin",
            "-hide_banner",
            "-loglevel", "error",
            "-i", sourcePath,
            "-i", markPath,
            "-filter_complex", string.Create(
                CultureInfo.InvariantCulture,
                $"[0:v]scale={width}:{height}[v];[v][1:v]overlay=0:0:format=auto,sidedata=mode=delete:type=DISPLAYMATRIX[out]"),
            "-map", "[out]",
            "-map", "0:a?",
            "-c:a", "aac",
            "-b:a", "128k",
            "-c:v", "libopenh264",
            "-b:v", "6M",
            "-pix_fmt", "yuv420p",
            "-movflags", "+faststart",
            "-y",
            outputPath,
        ];

    // The long edge is capped, scaled to fit rather than cropped; even, because yuv420p
    // cannot carry an odd-sized frame.
    internal static (int Width, int Height) VideoOutputSize(int width, int height)
    {
        // Rounds to the nearest multiple of two with a floor of 2; Math.Round rounds halves to
        // even, so 1281 gives 640.5, then 640, then 1280.
        int Even(double n) => Math.Max(2, (int)Math.Round(n / 2d) * 2);

        // Example: 3024×4032 gives min(1, 0.635, 0.476) = 0.476, so the output is 1440×1920. A
        // 1280×720 source keeps scale 1 and its size.
        var scale = Math.Min(1.0, Math.Min(VideoMaxLongEdge / (double)width, VideoMaxLongEdge / (double)height));
        return (Even(width * scale), Even(height * scale));
    }

    private async Task<bool> RunFfmpegAsync(IReadOnlyList<string> arguments, string sourcePath)
    {
        // ffmpeg runs below normal priority with no cancellation, so an abandoned request does not
        // stop a running encode.
        var result = await FfmpegProcess.RunAsync(
            new FfmpegRun
            {
                Path = _ffmpegPath,
                Arguments = arguments,
                Timeout = _videoTimeout,
                StderrTailChars = StderrTailChars,
                BelowNormalPriority = true,
            },
            CancellationToken.None).ConfigureAwait(false);

        if (result.End == FfmpegEnd.NotStarted)
        {
            // Rethrows the start failure with its original stack; StampAsync's catch logs it and
            // returns null.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(result.StartFailure!);
        }

        if (result.End == FfmpegEnd.TimedOut)
        {
            _log.LogWarning("TRIAL_STAMP_FAILED ffmpeg timed out after {Minutes} min for {Path}", _videoTimeout.TotalMinutes, sourcePath);
            return false;
        }

        // A non-zero exit is logged with the trimmed stderr tail.
        if (result.ExitCode != 0)
        {
            _log.LogWarning("TRIAL_STAMP_FAILED ffmpeg exit={ExitCode} for {Path} stderr={Stderr}", result.ExitCode, sourcePath, result.StderrTail.Trim());
            return false;
        }

        return true;
    }

    // Same shard and name as the cached clean thumbnail, under the trial root.
    private string TargetPath(string eventId, string localMediaKey, string extension)
    {
        // If the clean thumbnail is at cache/S/N.jpg, the stamped copy goes to data/trial/S/N plus
        // the output extension.
        var clean = MediaCacheLayout.ThumbnailCachePath(_paths, eventId, localMediaKey);
        var shard = Path.GetFileName(Path.GetDirectoryName(clean))!;
        var name = Path.GetFileNameWithoutExtension(clean);
        return Path.Combine(Root(_paths), shard, name + extension);
    }

    internal static string? OutputExtension(string contentType)
    {
        if (contentType.StartsWith("video/", StringComparison.OrdinalIgnoreCase))
        {
            return ".mp4";
        }

        if (string.Equals(contentType, "image/gif", StringComparison.OrdinalIgnoreCase))
        {
            return ".gif";
        }

        // HEIC and HEIF are not stamped.
        if (string.Equals(contentType, "image/heic", StringComparison.OrdinalIgnoreCase)
            || string.Equals(contentType, "image/heif", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase) ? ".jpg" : null;
    }

    /// <summary>
    /// Anything other than .mp4 or .gif is served as image/jpeg, which matches the .jpg that
    /// OutputExtension gives.
    /// </summary>
    private static string ContentTypeFor(string extension) => extension switch
    {
        ".mp4" => "video/mp4",
        ".gif" => "image/gif",
        _ => "image/jpeg",
    };

    /// <summary>
    /// Only IO and access errors are swallowed; other exceptions reach the caller.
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
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A locked file is left for the next sweep.
        }
    }

    /// <summary>
    /// Frees the video semaphore.
    /// </summary>
    public void Dispose() => _videoGate.Dispose();

    /// <summary>
    /// Logs instead of throwing so DeleteAll goes on to sweep the thumbnail cache.
    /// </summary>
    private void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.LogWarning(ex, "Could not delete stamped copies at {Path}", path);
        }
    }
}
