using System.Globalization;
using System.Text.Json;

namespace SysaVan.Booth.Services.Compositing;

/// <summary>
/// One clip's metadata, as read once by <c>ffprobe</c> and then trusted by
/// the whole timeline.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="Frames"/> is <c>0</c> when ffprobe did not report a frame count (a growing
/// file, or a container that keeps none).
/// </para>
/// </remarks>
internal sealed record ClipProbe(
    int Width,
    int Height,
    int Rotation,
    FrameRate? Rate,
    TimeSpan Length,
    long Frames,
    bool HasAudio)
{
    /// <summary>
    /// Asks only for the fields Parse reads, as JSON, with errors and nothing else printed, so the
    /// output parses as one document.
    /// </summary>
    public static IReadOnlyList<string> Arguments(string clip) =>
    [
        "-v", "error",
        "-show_entries", "stream=codec_type,width,height,avg_frame_rate,r_frame_rate,nb_frames,duration:stream_side_data=rotation:format=duration",
        "-of", "json",
        clip,
    ];

    /// <summary>The movie's video stream; <c>null</c> when it has none.</summary>
    /// <remarks>
    /// Unreadable JSON is also <c>null</c>.
    /// </remarks>
    public static ClipProbe? Parse(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (!root.TryGetProperty("streams", out var streams) || streams.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            JsonElement? video = null;
            var audio = false;
            foreach (var stream in streams.EnumerateArray())
            {
                var type = Text(stream, "codec_type");
                // Only the first video stream counts; later ones are skipped, while any audio
                // stream at all sets HasAudio.
                if (type == "video" && video is null)
                {
                    video = stream;
                }
                else if (type == "audio")
                {
                    audio = true;
                }
            }

            if (video is not JsonElement v)
            {
                return null;
            }

            // The stream's own duration wins, then the container's; a missing, unparsable,
            // infinite or non-positive value in both gives a zero length.
            var length = Seconds(Text(v, "duration")) ?? Seconds(Text(root.TryGetProperty("format", out var format) ? format : default, "duration")) ?? 0;

            return new ClipProbe(
                Width: Whole(v, "width"),
                Height: Whole(v, "height"),
                Rotation: RotationOf(v),
                Rate: FrameRate.Parse(Text(v, "avg_frame_rate")) ?? FrameRate.Parse(Text(v, "r_frame_rate")),
                Length: TimeSpan.FromSeconds(length),
                Frames: long.TryParse(Text(v, "nb_frames"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var frames) && frames > 0 ? frames : 0,
                HasAudio: audio);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// A non-object element, such as the default used when there is no "format" block, reads as
    /// absent instead of throwing.
    /// </summary>
    private static string? Text(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object
        && element.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Missing, non-numeric or out-of-range values read as 0.
    /// </summary>
    private static int Whole(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.Number
        && value.TryGetInt32(out var number)
            ? number
            : 0;

    private static double? Seconds(string? text)
    {
        // Invariant culture keeps "29.97" from failing on machines whose locale uses a comma
        // decimal.
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds)
            || !double.IsFinite(seconds) || seconds <= 0)
        {
            return null;
        }

        return seconds;
    }

    /// <summary>The stream's rotation in degrees, from its side data; <c>0</c> when it has none.</summary>
    /// <remarks>
    /// Absent side data is not an error: the stream simply carries no rotation.
    /// </remarks>
    private static int RotationOf(JsonElement stream)
    {
        if (stream.TryGetProperty("side_data_list", out var sides) && sides.ValueKind == JsonValueKind.Array)
        {
            foreach (var side in sides.EnumerateArray())
            {
                // The first side data entry with a numeric rotation wins; -90.4 rounds to -90, and
                // the sign is kept as given.
                if (side.ValueKind == JsonValueKind.Object
                    && side.TryGetProperty("rotation", out var value)
                    && value.ValueKind == JsonValueKind.Number
                    && value.TryGetDouble(out var degrees))
                {
                    return (int)Math.Round(degrees);
                }
            }
        }

        return 0;
    }
}
