using SysaVan.Booth.Services.Capture.Session;
using SysaVan.Booth.Services.Capture.Studio;
using SysaVan.Booth.Services.Compositing;
using SysaVan.Booth.Services.Imaging;
using SysaVan.Booth.Services.Print;
using SysaVan.Booth.Services.Variants;
using Microsoft.Extensions.Logging;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using System.IO;
using System.Text.Json;

namespace SysaVan.Booth.Services.Capture.AiPrint;

/// <summary>
/// The print sheet a session gets from the photos of its <b>AI</b> replies.
/// </summary>
public sealed class CaptureAiPrintSheet
{
    /// <summary>
    /// The print source of an AI version's original, stored next to its cached rendition with
    /// ".print" before the extension.
    /// </summary>
    public static string PrintSourcePath(string cachePath)
    {
        // A null or empty path throws before any part of it is split. For "c/a.jpg" the print
        // source is "c/a.print.jpg"; with no extension, "c/a" gives "c/a.print".
        ArgumentException.ThrowIfNullOrEmpty(cachePath);
        var extension = Path.GetExtension(cachePath);
        return Path.Combine(
            Path.GetDirectoryName(cachePath) ?? string.Empty,
            Path.GetFileNameWithoutExtension(cachePath) + ".print" + extension);
    }

    private static readonly JpegEncoder _jpeg = new()
    {
        Quality = 95,
        ColorType = JpegColorType.YCbCrRatio444,
    };

    private readonly IVariantMediaRepository _variants;
    private readonly IMediaVariantDownloader _downloader;
    private readonly IStudioDesignResolver _designs;
    private readonly ITrialWatermarkState _trial;
    private readonly ILogger<CaptureAiPrintSheet> _log;
    private readonly ICaptureOutputWriter _sessions;

    public CaptureAiPrintSheet(
        IVariantMediaRepository variants,
        IMediaVariantDownloader downloader,
        IStudioDesignResolver designs,
        ITrialWatermarkState trial,
        ICaptureOutputWriter sessions,
        ILogger<CaptureAiPrintSheet> log)
    {
        _variants = variants;
        _downloader = downloader;
        _designs = designs;
        _trial = trial;
        _sessions = sessions;
        _log = log;
    }

    /// <summary>
    /// Makes the session's sheet from the AI replies, in <paramref name="parentCloudIds"/>' shot
    /// order.
    /// </summary>
    /// <remarks>
    /// The latest AI version per parent is used. One parent without an AI version - or one whose print
    /// source won't download - and the whole sheet is <see cref="CaptureAiPrintSheetResult.NotYet"/>.
    /// </remarks>
    public async Task<CaptureAiPrintSheetResult> MakeAsync(
        string eventId,
        string watchFolder,
        string sessionId,
        IReadOnlyList<string> parentCloudIds,
        CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(eventId);
        ArgumentException.ThrowIfNullOrEmpty(watchFolder);
        ArgumentException.ThrowIfNullOrEmpty(sessionId);
        ArgumentNullException.ThrowIfNull(parentCloudIds);

        var latest = new Dictionary<string, VariantMediaRow>(StringComparer.Ordinal);
        foreach (var row in _variants.ListLatestPerParentByEvent(eventId))
        {
            // TryAdd keeps the first row listed for a parent, so a later duplicate never replaces
            // it.
            latest.TryAdd(row.ParentMediaId, row);
        }

        var photos = new List<string>(parentCloudIds.Count);
        foreach (var parent in parentCloudIds)
        {
            // Any parent without an AI version stops the whole sheet; no partial sheet is made
            // from the others.
            if (!latest.TryGetValue(parent, out var variant))
            {
                return new CaptureAiPrintSheetResult.NotYet($"no AI version of {parent} on the booth");
            }
            // Downloads run one after another in shot order, and the first failure returns before
            // the rest are tried.
            var photo = await PhotoAsync(variant, ct).ConfigureAwait(false);
            if (photo == null)
            {
                return new CaptureAiPrintSheetResult.NotYet($"the print source of {variant.LocalMediaKey} didn't download");
            }
            photos.Add(photo);
        }

        // The event's design, with the print this session took at its start.
        StudioDesignChoice choice;
        try
        {
            choice = await _designs.ResolveAsync(eventId, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new CaptureAiPrintSheetResult.NotMade($"the design couldn't be resolved ({ex.GetType().Name}: {ex.Message})");
        }
        if (!choice.CanStart)
        {
            return new CaptureAiPrintSheetResult.NotMade($"the design can't start ({choice.OperatorLine ?? choice.Problem})");
        }
        var preset = choice.Preset;
        // A null print id comes back when the session record is missing or unreadable; whether
        // TryPrintFor then falls back to the event's print depends on the preset.
        var printId = await SessionPrintAsync(watchFolder, sessionId, ct).ConfigureAwait(false);
        var print = preset.TryPrintFor(printId);
        if (print == null)
        {
            // The session's print is no longer in the design.
            return new CaptureAiPrintSheetResult.NotMade($"its session's print {printId} is no longer in the design");
        }

        byte[] jpeg;
        try
        {
            jpeg = await ComposeAsync(sessionId, preset, print.Id, photos, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new CaptureAiPrintSheetResult.NotMade($"the composer threw ({ex.GetType().Name}: {ex.Message})");
        }

        // Written under a staging name first, so a half-written jpeg never sits under the final name.
        var path = Path.Combine(watchFolder, "originals", sessionId, "ai-print.jpg");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The temporary file sits in the same folder as the final one, so the move is a rename
            // and replaces an older sheet in one step.
            var staging = path + ".tmp";
            await File.WriteAllBytesAsync(staging, jpeg, ct).ConfigureAwait(false);
            File.Move(staging, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Save failures count as not yet rather than not made, so the sheet can be tried again
            // later.
            return new CaptureAiPrintSheetResult.NotYet($"the sheet couldn't be saved ({ex.GetType().Name}: {ex.Message})");
        }

        var artboard = StudioArtboards.Find(print.Design.Artboard);
        // An artboard that isn't found gives the default print class instead of failing a sheet
        // that is already saved.
        var printClass = artboard == null
            ? default(PrintClass)
            : PrintClassifier.Classify(artboard.Width, artboard.Height);
        return new CaptureAiPrintSheetResult.Made(path, PrintClassWire.ToWire(printClass));
    }

    /// <summary>
    /// The print this session took at its start, null when its record is missing or can't be read.
    /// </summary>
    private async Task<string?> SessionPrintAsync(string watchFolder, string sessionId, CancellationToken ct)
    {
        try
        {
            var record = await _sessions.ReadSessionAsync(watchFolder, sessionId, ct).ConfigureAwait(false);
            return record?.PrintId;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // A broken record falls back to the event's print.
            _log.LogWarning(ex, "Capture: couldn't read session {SessionId}'s print; its AI print uses the event's print", sessionId);
            return null;
        }
    }

    /// <summary>
    /// The photo file of a variant: its cached file when it has no print source, otherwise the print
    /// source downloaded once beside the cached file. Null when that download failed.
    /// </summary>
    private async Task<string?> PhotoAsync(VariantMediaRow variant, CancellationToken ct)
    {
        var source = variant.PrintSourceUrl;
        if (source == null)
        {
            return variant.CachePath;
        }

        var target = PrintSourcePath(variant.CachePath);
        // An existing file at the target is taken as already downloaded, so each print source is
        // fetched only once.
        if (File.Exists(target))
        {
            return target;
        }

        var result = await _downloader.DownloadAsync(source, target, ct).ConfigureAwait(false);
        if (result is VariantDownloadResult.Ok)
        {
            return target;
        }

        // Not retried here: the next attempt at the sheet tries the download again.
        _log.LogWarning(
            "Capture: the AI print source of {Key} didn't download ({Result}); it is tried again",
            variant.LocalMediaKey,
            result.GetType().Name);
        return null;
    }

    /// <summary>
    /// Composes these photos into the preset's print, with the trial mark when the trial is on.
    /// </summary>
    private async Task<byte[]> ComposeAsync(string sessionId, StudioPreset preset, string printId, IReadOnlyList<string> photos, CancellationToken ct)
    {
        using var composed = new MemoryStream();
        // Glam strength 0 is always used here; problems the composer reports leave the sheet
        // incomplete but don't stop it.
        var composeProblems = await SessionComposing.ComposePrintAsync(preset, photos, CaptureLook.Color, glamStrength: 0, composed, printId, ct).ConfigureAwait(false);
        if (composeProblems.Count > 0)
        {
            _log.LogWarning(
                "Capture: session {SessionId}'s AI print left parts out: {Problems}",
                sessionId,
                string.Join("; ", composeProblems));
        }
        // Without the trial the composed bytes go out as they are, so there is no second JPEG
        // encode.
        if (!_trial.IsOn)
        {
            return composed.ToArray();
        }

        // The stream is rewound because composing left its position at the end.
        composed.Position = 0;
        using var image = await Image.LoadAsync(composed, ct).ConfigureAwait(false);
        TrialMark.Apply(image);
        using var marked = new MemoryStream();
        // Re-encoding at quality 95 with full 4:4:4 colour keeps the marked sheet close to the
        // composed one.
        await image.SaveAsJpegAsync(marked, _jpeg, ct).ConfigureAwait(false);
        return marked.ToArray();
    }
}
