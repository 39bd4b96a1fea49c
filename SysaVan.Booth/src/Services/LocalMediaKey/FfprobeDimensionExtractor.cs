using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Services.Media;
using System.IO;
using System.Text.Json;

namespace SysaVan.Booth.Services.LocalMediaKey;

/// <summary>
/// <see cref="IFfprobeDimensionExtractor"/> backed by the bundled
/// <c>ffprobe.exe</c>, which gives a stable JSON schema.
/// </summary>
/// <remarks>
/// <c>-select_streams v:0</c> narrows the JSON output to the FIRST video
/// stream (audio / subtitles dropped), and <c>-show_entries</c> limits the
/// emitted fields to the dimensions and the rotation hints.
///
/// <para>Timeout: <see cref="DefaultTimeout"/> (5 seconds).</para>
///
/// <para>Failure mode — best-effort 0/0: missing ffprobe, timeout,
/// non-zero exit, malformed JSON, or zero streams all log a warning
/// and return <c>(0, 0)</c>.</para>
/// </remarks>
public sealed class FfprobeDimensionExtractor : IFfprobeDimensionExtractor
{
    private const int StderrTailChars = 2048;

    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(5);

    private readonly string _ffprobePath;
    private readonly TimeSpan _timeout;
    private readonly ILogger<FfprobeDimensionExtractor> _log;

    public FfprobeDimensionExtractor(
        IConfiguration configuration,
        ILogger<FfprobeDimensionExtractor> log)
    {
        // Configuration is accepted for dependency injection but not read; the path always comes
        // from the bundled location.
        _ = configuration;
        _log = log;
        _ffprobePath = FfmpegProcess.BundledPath("ffprobe.exe");
        _timeout = DefaultTimeout;
    }

    /// <summary>
    /// Lets a caller supply the ffprobe path directly, with the same 5 s timeout.
    /// </summary>
    internal FfprobeDimensionExtractor(
        string ffprobePath,
        ILogger<FfprobeDimensionExtractor> log)
    {
        _log = log;
        _ffprobePath = ffprobePath;
        _timeout = DefaultTimeout;
    }

    public async Task<(int Width, int Height)> ProbeAsync(
        string sourceFilePath,
        CancellationToken ct)
    {
        var probe = await InspectAsync(sourceFilePath, ct).ConfigureAwait(false);
        return (probe.Width, probe.Height);
    }

    public async Task<VideoProbe> InspectAsync(
        string sourceFilePath,
        CancellationToken ct)
    {
        if (!File.Exists(_ffprobePath))
        {
            _log.LogWarning(
                "ffprobe binary missing at {Path}. " +
                "Run tools/download-ffmpeg.ps1 to stage. " +
                "Falling back to (0, 0).",
                _ffprobePath);
            // default is VideoProbe(0, 0, null), the same result as every other failure that has
            // no reason.
            return default;
        }

        // Checked before launching so a missing file logs its own warning instead of a generic
        // non-zero exit.
        if (!File.Exists(sourceFilePath))
        {
            _log.LogWarning(
                "ffprobe: source missing at {Path}",
                sourceFilePath);
            return default;
        }

        // show_entries picks the values to emit; `-of json` formats them.
        // -select_streams v:0 narrows to the first video stream so audio /
        // subs don't appear in the streams array at all.
        var args = new[]
        {
            "-v", "error",
            "-select_streams", "v:0",
            // stream=width,height for the dims; the rotation is probed both
            // as side data (rotation / displaymatrix) and as the stream's
            // `rotate` tag.
            "-show_entries", "stream=width,height:" +
                "stream_side_data=rotation,displaymatrix:" +
                "stream_tags=rotate",
            "-of", "json",
            sourceFilePath,
        };

        var result = await FfmpegProcess.RunAsync(
            new FfmpegRun
            {
                Path = _ffprobePath,
                Arguments = args,
                Timeout = _timeout,
                StderrTailChars = StderrTailChars,
                ReadStdout = true,
            },
            ct).ConfigureAwait(false);

        if (result.End == FfmpegEnd.NotStarted)
        {
            _log.LogWarning(
                result.StartFailure,
                "ffprobe failed to start: {Path}",
                _ffprobePath);
            return default;
        }

        if (result.End == FfmpegEnd.TimedOut)
        {
            _log.LogWarning(
                "ffprobe timed out after {Timeout}s for {Path}",
                _timeout.TotalSeconds,
                sourceFilePath);
            return default;
        }

        // A non-zero exit returns 0/0 without parsing stdout, even if some JSON was emitted.
        if (result.ExitCode != 0)
        {
            var exitCode = result.ExitCode;
            var stderr = result.StderrTail.Trim();
            _log.LogWarning(
                "ffprobe exit={ExitCode} for {Path} stderr={Stderr}",
                exitCode,
                sourceFilePath,
                stderr);
            // Exit 1 carries a structured reason (the last stderr line);
            // every other failure keeps CantOpen null.
            return new VideoProbe(0, 0, CantOpenOf(exitCode, stderr));
        }

        var (width, height) = ParseFfprobeOutput(result.Stdout, sourceFilePath);
        return new VideoProbe(width, height);
    }

    /// <summary>
    /// The CantOpen reason, derived from the exit code and the stderr tail.
    /// Exit 1 with content → that last stderr line; otherwise null.
    /// </summary>
    internal static string? CantOpenOf(int exitCode, string stderrTail)
    {
        // TrimEntries also drops lines that are only "\r", so Windows line endings do not yield an
        // empty last line.
        var lastLine = stderrTail.Split('\n',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .LastOrDefault();
        // Example: exit 1 with tail "a\nInvalid data\n" gives "Invalid data"; exit 2 or an
        // all-blank tail gives null.
        return exitCode == 1 && !string.IsNullOrEmpty(lastLine) ? lastLine : null;
    }

    internal (int Width, int Height) ParseFfprobeOutput(string json, string sourceFilePath)
    {
        try
        {
            // Only JsonException is caught; other exceptions from parsing propagate to the caller.
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("streams", out var streams) ||
                streams.ValueKind != JsonValueKind.Array ||
                streams.GetArrayLength() == 0)
            {
                _log.LogWarning(
                    "ffprobe: no video stream in {Path}",
                    sourceFilePath);
                return (0, 0);
            }

            var first = streams[0];
            // A non-integer or out-of-range width reads as 0 and is rejected by the check below.
            var width = first.TryGetProperty("width", out var w) && w.TryGetInt32(out var wv)
                ? wv
                : 0;
            var height = first.TryGetProperty("height", out var h) && h.TryGetInt32(out var hv)
                ? hv
                : 0;

            if (width <= 0 || height <= 0)
            {
                _log.LogWarning(
                    "ffprobe: missing/invalid dims for {Path}",
                    sourceFilePath);
                return (0, 0);
            }

            // A rotated recording stores un-rotated dims; a quarter turn
            // swaps them into display orientation.
            var rotation = ExtractRotation(first);
            // Normalizes negatives, e.g. -90 becomes 270 and 450 becomes 90; only exact quarter
            // turns swap, so 45 leaves dims unchanged.
            var normalized = ((rotation % 360) + 360) % 360;
            if (normalized == 90 || normalized == 270)
            {
                (width, height) = (height, width);
            }

            return (width, height);
        }
        catch (JsonException ex)
        {
            _log.LogWarning(
                ex,
                "ffprobe: JSON parse failed for {Path}",
                sourceFilePath);
            return (0, 0);
        }
    }

    /// <summary>
    /// The display rotation (degrees) from ffprobe's JSON: the stream's
    /// <c>rotate</c> tag, else a <c>side_data_list</c> entry's
    /// <c>rotation</c> value, else its <c>displaymatrix</c>.
    /// Absent / unparseable → 0.
    /// </summary>
    private static int ExtractRotation(JsonElement stream)
    {
        // 1) a "rotate" tag inside the stream object's "tags".
        if (stream.TryGetProperty("tags", out var tags) &&
            tags.ValueKind == JsonValueKind.Object &&
            tags.TryGetProperty("rotate", out var rotateTag) &&
            rotateTag.ValueKind == JsonValueKind.String &&
            int.TryParse(rotateTag.GetString(), out var tagRotation))
        {
            // The tag wins over side data; a non-numeric tag falls through to side data rather
            // than returning 0.
            return tagRotation;
        }
        // 2) side_data_list entries: the rotation field, else the
        //    displaymatrix text.
        if (stream.TryGetProperty("side_data_list", out var sdl) &&
            sdl.ValueKind == JsonValueKind.Array)
        {
            foreach (var entry in sdl.EnumerateArray())
            {
                if (entry.TryGetProperty("rotation", out var rot))
                {
                    // A fractional rotation rounds to the nearest degree, e.g. 89.6 becomes 90.
                    if (rot.TryGetInt32(out var asInt)) return asInt;
                    if (rot.TryGetDouble(out var asDouble))
                    {
                        return (int)Math.Round(asDouble);
                    }
                }
                // Checked only when the entry has no parseable rotation field; the first entry
                // that yields a value wins.
                if (entry.TryGetProperty("displaymatrix", out var dm) &&
                    dm.ValueKind == JsonValueKind.String &&
                    TryDeriveRotationFromDisplayMatrix(dm.GetString()) is
                        { } derived)
                {
                    return derived;
                }
            }
        }
        return 0;
    }

    /// <summary>
    /// Reads the first row of the display matrix text (16.16 fixed point
    /// cos/sin words) and returns the clockwise angle snapped to a quarter
    /// turn. Null when the text doesn't have the expected shape.
    /// </summary>
    private static int? TryDeriveRotationFromDisplayMatrix(string? matrixText)
    {
        if (string.IsNullOrWhiteSpace(matrixText)) return null;
        var rows = matrixText.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        if (rows.Length == 0) return null;
        var firstRow = rows[0];
        var colon = firstRow.IndexOf(':');
        // Text before a colon (a row label) is dropped so that the first two numbers are read as
        // cos and sin.
        var fields = (colon >= 0 ? firstRow[(colon + 1)..] : firstRow)
            .Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
        if (fields.Length < 2 ||
            !int.TryParse(fields[0],
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var cosBits) ||
            !int.TryParse(fields[1],
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var sinBits))
        {
            return null;
        }
        // ATAN(sin, cos) is the counter-clockwise angle; negate for clockwise.
        var cosD = cosBits / 65536.0;
        var sinD = sinBits / 65536.0;
        var counterClockwiseDegrees =
            Math.Atan2(sinD, cosD) * 180.0 / Math.PI;
        // Example: cos 0 with sin 65536 is +90 degrees counter-clockwise, giving -90; the caller
        // normalizes that to 270 and swaps dims.
        return (int)Math.Round(-counterClockwiseDegrees / 90.0) * 90;
    }
}
