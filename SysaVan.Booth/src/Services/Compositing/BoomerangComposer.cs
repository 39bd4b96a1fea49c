using System.Globalization;
using Microsoft.Extensions.Logging;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SysaVan.Booth.Services.Media;

namespace SysaVan.Booth.Services.Compositing;

/// <summary>Makes a boomerang MP4 from a burst's frames.</summary>
public interface IBoomerangComposer
{
    Task<BoomerangResult> ComposeBoomerangAsync(BoomerangRequest request, string outputPath, CancellationToken ct);
}

/// <summary>
/// The burst's frames drawn like the GIF's (<see cref="Compositor.DrawFramesAsync"/>), played
/// forwards then backwards in <see cref="PlayOrder"/> and encoded by the bundled ffmpeg the way
/// the video clips are.
/// </summary>
public sealed class BoomerangComposer : IBoomerangComposer
{
    /// <summary>The loop repeats until the clip lasts at least this long.</summary>
    public static readonly TimeSpan MinLength = TimeSpan.FromSeconds(3);

    private static readonly TimeSpan _timeout = TimeSpan.FromSeconds(60);

    private readonly ILogger<BoomerangComposer> _log;
    private readonly string _ffmpegPath;

    public BoomerangComposer(ILogger<BoomerangComposer> log)
        : this(log, FfmpegProcess.BundledPath("ffmpeg.exe")) { }

    internal BoomerangComposer(ILogger<BoomerangComposer> log, string ffmpegPath)
    {
        _log = log;
        _ffmpegPath = ffmpegPath;
    }

    /// <summary>
    /// Frame indexes in play order: 0 up to <paramref name="keep"/> − 1, then back down to 1 (the
    /// turning frames are not shown twice), the loop repeated to at least <see cref="MinLength"/>
    /// at <paramref name="fps"/>. Fewer than three frames play once, forwards.
    /// </summary>
    public static IReadOnlyList<int> PlayOrder(int keep, double fps)
    {
        if (keep < 3)
        {
            return Enumerable.Range(0, Math.Max(0, keep)).ToList();
        }

        var loop = Enumerable.Range(0, keep).Concat(Enumerable.Range(1, keep - 2).Reverse()).ToList();
        var loops = Math.Max(1, (int)Math.Ceiling(MinLength.TotalSeconds * fps / loop.Count));
        return Enumerable.Repeat(loop, loops).SelectMany(l => l).ToList();
    }

    public async Task<BoomerangResult> ComposeBoomerangAsync(BoomerangRequest request, string outputPath, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (request.Frames.Count == 0 || request.Fps is not (> 0 and <= VideoClipPlan.MaxFps))
        {
            return Failed($"a boomerang needs frames at a frame rate from 1 to {VideoClipPlan.MaxFps}");
        }

        if (!File.Exists(_ffmpegPath))
        {
            return Failed($"ffmpeg is missing at {_ffmpegPath}");
        }

        var frames = new List<Image<Rgba32>>(request.Frames.Count);
        try
        {
            var (size, overlayProblem) = await Compositor.DrawFramesAsync(
                request.Frames, request.Look, request.GlamStrength, request.Overlay, frames.Add, ct, request.Brighten).ConfigureAwait(false);
            var order = PlayOrder(frames.Count, request.Fps);
            var fps = request.Fps.ToString("0.###", CultureInfo.InvariantCulture);
            var encoded = await FfmpegProcess.RunAsync(new FfmpegRun
            {
                Path = _ffmpegPath,
                Arguments =
                [
                    "-nostdin", "-hide_banner", "-loglevel", "error",
                    "-f", "rawvideo", "-pix_fmt", "rgba", "-s", $"{size.Width}x{size.Height}", "-r", fps, "-i", "-",
                    "-vf", "scale=out_color_matrix=bt709:out_range=tv,format=yuv420p",
                    "-c:v", "libopenh264", "-b:v", "6M", "-an", "-movflags", "+faststart", "-f", "mp4", "-y", outputPath,
                ],
                Timeout = _timeout,
                BelowNormalPriority = true,
                WriteStdin = async (stdin, token) =>
                {
                    var buffer = new byte[size.Width * size.Height * 4];
                    foreach (var index in order)
                    {
                        frames[index].CopyPixelDataTo(buffer);
                        await stdin.WriteAsync(buffer, token).ConfigureAwait(false);
                    }
                },
            }, ct).ConfigureAwait(false);

            if (encoded.End != FfmpegEnd.Exited || encoded.ExitCode != 0)
            {
                return Failed($"ffmpeg failed ({encoded.End}, exit {encoded.ExitCode}): {encoded.StderrTail.Trim()}");
            }

            return new BoomerangResult(size.Width, size.Height, order.Count, TimeSpan.FromSeconds(order.Count / request.Fps), overlayProblem);
        }
        finally
        {
            foreach (var frame in frames)
            {
                frame.Dispose();
            }
        }
    }

    private BoomerangResult Failed(string failure)
    {
        _log.LogWarning("Boomerang not made: {Failure}", failure);
        return new BoomerangResult(0, 0, 0, TimeSpan.Zero, null, failure);
    }
}
