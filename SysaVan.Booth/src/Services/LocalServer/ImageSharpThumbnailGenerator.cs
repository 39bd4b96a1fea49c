using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace SysaVan.Booth.Services.LocalServer;

/// <summary>
/// Photo thumbnail generator: ImageSharp decode + EXIF auto-orient + JPEG.
///
/// Sizing policy (default):
///   ShortEdgeTargetPx = 800      — short side target.
///   LongEdgeSoftCapPx = 4800     — memory safety for extreme-aspect panoramas;
///                                  applied only if the short-edge target
///                                  would push the long side past this value.
///   Quality = 80                 — JPEG quality.
///
/// Decision order within <see cref="ComputeTargetDimensions"/>:
///   1. If min(W, H) &lt;= ShortEdgeTargetPx, the image keeps its size.
///   2. Otherwise compute the short-side-targeted scale.
///   3. If the resulting long side exceeds LongEdgeSoftCapPx, scale so the
///      long side equals the cap instead.
///
/// GIFs are first encoded as GIFs (all frames resized), capped at 2 MB;
/// oversize outputs or decode failures fall back to the static JPEG path.
/// Videos get a keyframe via <see cref="IVideoFrameExtractor"/>, or a
/// placeholder image when extraction fails.
///
/// The three knobs are read from configuration at construction.
/// </summary>
public sealed class ImageSharpThumbnailGenerator : IThumbnailGenerator
{
    public const int DefaultShortEdgeTargetPx = 800;

    public const int DefaultLongEdgeSoftCapPx = 4800;

    public const int DefaultQuality = 80;

    private const long MaxAnimatedGifBytes = 2 * 1024 * 1024;

    private readonly int _shortEdgeTargetPx;
    private readonly int _longEdgeSoftCapPx;
    private readonly int _quality;
    private readonly IVideoFrameExtractor _videoFrameExtractor;
    private readonly ILogger<ImageSharpThumbnailGenerator> _log;

    public ImageSharpThumbnailGenerator(
        IConfiguration configuration,
        IVideoFrameExtractor videoFrameExtractor,
        ILogger<ImageSharpThumbnailGenerator> log)
    {
        _videoFrameExtractor = videoFrameExtractor;
        _log = log;

        // Deprecated convergence note: ThumbnailLongEdgePx is no longer read by
        // the generator. Keep the warning so existing booth configs continue to
        // start while making the migration to the new knobs visible.
        int? deprecated = configuration.GetValue<int?>("LocalServer:ThumbnailLongEdgePx");
        if (deprecated.HasValue)
        {
            _log.LogWarning(
                "Deprecated config key LocalServer:ThumbnailLongEdgePx={Value} is set and ignored. " +
                "Use LocalServer:ThumbnailShortEdgeTargetPx (default {ShortDefault}) + " +
                "LocalServer:ThumbnailLongEdgeSoftCapPx (default {LongDefault}) instead.",
                deprecated.Value,
                DefaultShortEdgeTargetPx,
                DefaultLongEdgeSoftCapPx);
        }

        int shortEdge = configuration.GetValue<int?>("LocalServer:ThumbnailShortEdgeTargetPx") ?? DefaultShortEdgeTargetPx;
        int longEdgeCap = configuration.GetValue<int?>("LocalServer:ThumbnailLongEdgeSoftCapPx") ?? DefaultLongEdgeSoftCapPx;
        int quality = configuration.GetValue<int?>("LocalServer:ThumbnailQuality") ?? DefaultQuality;

        // Validate ranges so a misconfigured booth fails during DI resolution
        // instead of silently producing degenerate output.
        if (shortEdge is < 128 or > 2048)
        {
            throw new ArgumentOutOfRangeException(
                nameof(configuration),
                $"LocalServer:ThumbnailShortEdgeTargetPx={shortEdge} must be in [128, 2048].");
        }

        // The cap must be at least the short-edge target, otherwise step 3 of the sizing could
        // shrink below the short target for every image.
        if (longEdgeCap < shortEdge || longEdgeCap > 8192)
        {
            throw new ArgumentOutOfRangeException(
                nameof(configuration),
                $"LocalServer:ThumbnailLongEdgeSoftCapPx={longEdgeCap} must be >= ThumbnailShortEdgeTargetPx and <= 8192.");
        }

        if (quality is < 1 or > 100)
        {
            throw new ArgumentOutOfRangeException(
                nameof(configuration),
                $"LocalServer:ThumbnailQuality={quality} must be in [1, 100].");
        }

        _shortEdgeTargetPx = shortEdge;
        _longEdgeSoftCapPx = longEdgeCap;
        _quality = quality;
    }

    public async Task<string?> GenerateAsync(
        string sourceFilePath,
        string contentType,
        string cachePath,
        CancellationToken ct)
    {
        if (!File.Exists(sourceFilePath))
        {
            _log.LogWarning("Thumbnail: source missing at {Path}", sourceFilePath);
            return null;
        }

        // Pre-create the cache directory so the staging write and move succeed.
        Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);

        if (IsVideo(contentType))
        {
            return await GenerateVideoThumbnailAsync(sourceFilePath, cachePath, ct).ConfigureAwait(false);
        }

        // GIFs get a dedicated branch so their animation frames survive.
        if (IsAnimatedGif(contentType))
        {
            // Content type alone selects this branch, so a still GIF is also encoded through the
            // GIF path first.
            string? animated = await EncodeAnimatedGifAsync(sourceFilePath, cachePath, ct)
                .ConfigureAwait(false);
            if (animated is not null)
            {
                return animated;
            }

            // Oversize output or decode failure: fall back to the static branch.
            return await EncodeImageAsync(sourceFilePath, cachePath, ct).ConfigureAwait(false);
        }

        if (!IsImage(contentType))
        {
            _log.LogDebug("Thumbnail: unsupported contentType '{ContentType}' for {Path}", contentType, sourceFilePath);
            return null;
        }

        return await EncodeImageAsync(sourceFilePath, cachePath, ct).ConfigureAwait(false);
    }

    private async Task<string?> GenerateVideoThumbnailAsync(
        string sourceFilePath,
        string cachePath,
        CancellationToken ct)
    {
        // Video extraction uses FFmpeg to pull a keyframe. On success the decoded
        // frame is encoded through the same resize+EXIF+JPEG pipeline used for
        // photos. On failure (FFmpeg missing, malformed video) we fall back to
        // the film-strip placeholder; raw video bytes are never returned.
        string framePath = cachePath + ".frame.tmp";
        try
        {
            string? extracted = await _videoFrameExtractor
                .ExtractFrameAsync(sourceFilePath, framePath, ct)
                .ConfigureAwait(false);

            if (extracted is null)
            {
                _log.LogInformation(
                    "FFmpeg extract failed for {Path}; using placeholder",
                    sourceFilePath);
                // Placeholder output is cached under the same path a real thumbnail would use.
                return await CopyVideoPlaceholderAsync(cachePath, ct).ConfigureAwait(false);
            }

            // The decoded keyframe is a regular JPEG; run it through the photo
            // encoder so EXIF orientation + sizing + JPEG quality apply.
            return await EncodeImageAsync(extracted, cachePath, ct).ConfigureAwait(false);
        }
        finally
        {
            TryDelete(framePath);
        }
    }

    private async Task<string?> EncodeImageAsync(
        string sourceFilePath,
        string cachePath,
        CancellationToken ct)
    {
        string stagingPath = cachePath + ".tmp";

        try
        {
            // Apply the EXIF orientation before sizing.
            using Image image = await Image.LoadAsync(sourceFilePath, ct).ConfigureAwait(false);
            // AutoOrient runs first so a portrait photo stored as landscape is sized by its
            // displayed edges.
            image.Mutate(ctx => ctx.AutoOrient());

            // Short-edge-aware sizing with a long-edge memory-safety cap,
            // evaluated against the post-AutoOrient dimensions.
            var (targetW, targetH) = ComputeTargetDimensions(image.Width, image.Height);

            image.Mutate(ctx => ctx.Resize(new ResizeOptions
            {
                Mode = ResizeMode.Stretch,
                Size = new Size(targetW, targetH),
                Sampler = KnownResamplers.Lanczos3,
            }));

            var encoder = new JpegEncoder { Quality = _quality };
            // Encoding into a .tmp file and moving it means a reader never sees a half-written
            // thumbnail at cachePath.
            await image.SaveAsync(stagingPath, encoder, ct).ConfigureAwait(false);

            // Move into the cache slot.
            File.Move(stagingPath, cachePath, overwrite: true);
            // Other exception types, such as out-of-memory or permission errors, are not caught
            // here and propagate to the caller.
            return cachePath;
        }
        catch (OperationCanceledException)
        {
            TryDelete(stagingPath);
            throw;
        }
        catch (UnknownImageFormatException ex)
        {
            _log.LogWarning(ex, "Thumbnail: unknown image format at {Path}", sourceFilePath);
            TryDelete(stagingPath);
            return null;
        }
        catch (InvalidImageContentException ex)
        {
            _log.LogWarning(ex, "Thumbnail: corrupt image at {Path}", sourceFilePath);
            TryDelete(stagingPath);
            return null;
        }
        catch (IOException ex)
        {
            _log.LogWarning(ex, "Thumbnail: I/O error rendering {Path}", sourceFilePath);
            TryDelete(stagingPath);
            return null;
        }
    }

    /// <summary>
    /// Encodes a GIF as a GIF after resizing every frame. Returns <c>null</c>
    /// when the decode fails or the output exceeds
    /// <see cref="MaxAnimatedGifBytes"/>, signalling fall-back to
    /// <see cref="EncodeImageAsync"/>.
    /// </summary>
    private async Task<string?> EncodeAnimatedGifAsync(
        string sourceFilePath,
        string cachePath,
        CancellationToken ct)
    {
        // ChangeExtension replaces cachePath's extension, so callers receive a different path than
        // the one passed in.
        string gifPath = Path.ChangeExtension(cachePath, ".gif");
        string stagingPath = gifPath + ".tmp";

        try
        {
            using Image<Rgba32> image = await Image.LoadAsync<Rgba32>(sourceFilePath, ct).ConfigureAwait(false);

            image.Mutate(ctx => ctx.AutoOrient());

            var (targetW, targetH) = ComputeTargetDimensions(image.Width, image.Height);

            // Resize every frame in place.
            image.Mutate(ctx => ctx.Resize(new ResizeOptions
            {
                Mode = ResizeMode.Stretch,
                Size = new Size(targetW, targetH),
                Sampler = KnownResamplers.Lanczos3,
            }));

            var encoder = new GifEncoder();
            await image.SaveAsync(stagingPath, encoder, ct).ConfigureAwait(false);

            var staged = new FileInfo(stagingPath);
            // The size check runs on the encoded file, so an oversize GIF is fully encoded once
            // before being discarded.
            if (staged.Length > MaxAnimatedGifBytes)
            {
                _log.LogInformation(
                    "Animated GIF thumbnail {Size} bytes exceeds {Cap} cap for {Path}; falling back to static first-frame",
                    staged.Length,
                    MaxAnimatedGifBytes,
                    sourceFilePath);
                TryDelete(stagingPath);
                return null;
            }

            File.Move(stagingPath, gifPath, overwrite: true);
            return gifPath;
        }
        catch (OperationCanceledException)
        {
            TryDelete(stagingPath);
            throw;
        }
        catch (UnknownImageFormatException ex)
        {
            _log.LogWarning(ex, "Animated GIF: unknown format at {Path}", sourceFilePath);
            TryDelete(stagingPath);
            return null;
        }
        catch (InvalidImageContentException ex)
        {
            _log.LogWarning(ex, "Animated GIF: corrupt content at {Path}", sourceFilePath);
            TryDelete(stagingPath);
            return null;
        }
        catch (IOException ex)
        {
            _log.LogWarning(ex, "Animated GIF: I/O error rendering {Path}", sourceFilePath);
            TryDelete(stagingPath);
            return null;
        }
    }

    private async Task<string?> CopyVideoPlaceholderAsync(string cachePath, CancellationToken ct)
    {
        // Resolved against the app base directory, so the placeholder asset must be deployed next
        // to the executable.
        string placeholder = Path.Combine(AppContext.BaseDirectory, "Assets", "film-strip-placeholder.jpg");
        string stagingPath = cachePath + ".tmp";

        try
        {
            if (File.Exists(placeholder))
            {
                await using var src = File.OpenRead(placeholder);
                await using var dst = File.Create(stagingPath);
                await src.CopyToAsync(dst, ct).ConfigureAwait(false);
            }
            else
            {
                // Ultimate fallback: synthesise a placeholder via ImageSharp.
                using var fallback = new Image<Rgb24>(_shortEdgeTargetPx, _shortEdgeTargetPx, new Rgb24(40, 40, 40));
                var encoder = new JpegEncoder { Quality = _quality };
                await fallback.SaveAsync(stagingPath, encoder, ct).ConfigureAwait(false);
            }

            // Move only catches IOException; a permission failure here propagates.
            File.Move(stagingPath, cachePath, overwrite: true);
            return cachePath;
        }
        catch (OperationCanceledException)
        {
            TryDelete(stagingPath);
            throw;
        }
        catch (IOException ex)
        {
            _log.LogWarning(ex, "Thumbnail: failed to stage video placeholder for {Cache}", cachePath);
            TryDelete(stagingPath);
            return null;
        }
    }

    /// <summary>
    /// Computes the target dimensions for an image with the given source
    /// dimensions, evaluated in the EXIF-corrected coordinate space
    /// (AutoOrient has already been applied by the caller).
    ///
    ///   1. If the source's short edge is already &lt;= <see cref="_shortEdgeTargetPx"/>,
    ///      the source keeps its size (scale 1).
    ///   2. Otherwise compute the scale that lands the short edge on
    ///      <c>_shortEdgeTargetPx</c>. If the scaled long edge would exceed
    ///      <c>_longEdgeSoftCapPx</c>, scale so the long edge equals the cap.
    ///   3. Always preserve the source aspect ratio.
    ///
    /// Examples against the default config (800 short, 4800 long cap):
    /// 4032&times;3024 &rarr; 1067&times;800; 3024&times;4032 &rarr; 800&times;1067;
    /// 1000&times;4000 &rarr; 800&times;3200; 1000&times;8000 &rarr; 600&times;4800.
    /// </summary>
    /// <param name="sourceWidth">EXIF-corrected source width before resize.</param>
    /// <param name="sourceHeight">EXIF-corrected source height before resize.</param>
    /// <returns>Target width and height pair, both &gt;= 1.</returns>
    internal (int Width, int Height) ComputeTargetDimensions(int sourceWidth, int sourceHeight)
    {
        int shortEdge = Math.Min(sourceWidth, sourceHeight);
        int longEdge = Math.Max(sourceWidth, sourceHeight);

        double scale;
        // Small images are never upscaled; a 600×400 source stays 600×400.
        if (shortEdge <= _shortEdgeTargetPx)
        {
            // Short edge already at or below the target: keep the source size.
            scale = 1.0;
        }
        else
        {
            // For 4032×3024 the scale is 800/3024 ≈ 0.2646, giving 1067×800.
            scale = _shortEdgeTargetPx / (double)shortEdge;

            // For 1000×8000 the short-edge scale gives a long side of 6400, over 4800, so the
            // scale becomes 4800/8000 = 0.6 and the result 600×4800.
            if (longEdge * scale > _longEdgeSoftCapPx)
            {
                scale = _longEdgeSoftCapPx / (double)longEdge;
            }
        }

        // Max(1, …) keeps extreme aspect ratios from rounding an edge down to zero, which a resize
        // would reject.
        int width = Math.Max(1, (int)Math.Round(sourceWidth * scale));
        int height = Math.Max(1, (int)Math.Round(sourceHeight * scale));
        return (width, height);
    }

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
            // ignore cleanup failures
        }
    }

    private static bool IsImage(string contentType)
    {
        // Content type is matched case-insensitively by prefix only; parameters such as a charset
        // suffix do not affect the match.
        return !string.IsNullOrEmpty(contentType)
            && contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsVideo(string contentType)
    {
        return !string.IsNullOrEmpty(contentType)
            && contentType.StartsWith("video/", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsAnimatedGif(string contentType)
    {
        return string.Equals(contentType, "image/gif", StringComparison.OrdinalIgnoreCase);
    }

    internal (int ShortEdge, int LongEdgeCap, int Quality) ResolvedConfig =>
        (_shortEdgeTargetPx, _longEdgeSoftCapPx, _quality);
}
