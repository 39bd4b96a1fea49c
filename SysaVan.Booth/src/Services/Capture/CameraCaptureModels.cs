using System;
using System.IO;

namespace SysaVan.Booth.Services.Capture
{
    /// <summary>
    /// One guest display: its device name, whether it is the primary display, its bounds and the
    /// <see cref="GuestDisplayInfo"/> that belongs to it.
    /// </summary>
    public sealed record GuestMonitor(
        string DeviceName,
        bool IsPrimary,
        int Left,
        int Top,
        int Width,
        int Height,
        GuestDisplayInfo Display);

    /// <summary>
    /// Host → camera worker shutter: the session, the shot's index and the time at which it fires.
    /// </summary>
    public sealed record CameraShutter(string SessionId, int ShotIndex, DateTimeOffset FiresAt);

    /// <summary>
    /// Host → camera worker: the session's video recording has started.
    /// </summary>
    public sealed record CameraRecordingStarted(string SessionId);

    /// <summary>
    /// A capture output: its role, the session and event it belongs to, and the optional AI style, AI video and
    /// AI consent values.
    /// </summary>
    public sealed record CaptureOutputEntry(
        string Role,
        string SessionId,
        string EventId,
        string? AiStyle = null,
        string? AiVideo = null,
        string? AiConsent = null);

    /// <summary>
    /// Turns an output path into the key it is compared by: the full path, with its ASCII case folded.
    /// </summary>
    public static class CaptureOutputPaths
    {
        /// <summary><paramref name="path"/>, as a comparison key.</summary>
        /// <exception cref="ArgumentException"><paramref name="path"/> is null or empty.</exception>
        /// <exception cref="ArgumentException"><paramref name="path"/> has characters illegal in a path.</exception>
        public static string Normalize(string path)
        {
            // The null or empty check runs first, so those inputs raise ArgumentException here
            // rather than from Path.GetFullPath.
            ArgumentException.ThrowIfNullOrEmpty(path);
            // Case is folded after Path.GetFullPath, so relative and absolute spellings of one
            // file give the same key.
            return Storage.UploadQueueRepository.FoldAsciiCase(Path.GetFullPath(path));
        }
    }

    /// <summary>
    /// The live-view lift: the frame's mean luma is measured on a sampled grid, turned into a gain that brings it
    /// up to <see cref="Normal"/> (no more than <see cref="MaxGain"/>, no less than 1), smoothed from frame to frame,
    /// and applied through a lookup table over the 256 byte levels.
    /// </summary>
    public static class LiveViewLift
    {
        /// <summary>
        /// The frame's mean luma (0–255) the lift aims for.
        /// </summary>
        public const float Normal = 118;
        /// <summary>
        /// The most this will ever stretch a frame.
        /// </summary>
        public const float MaxGain = 256f / 32f;       // 8
        /// <summary>
        /// A lift that small is not worth applying, so the frame is handed through, byte for byte.
        /// </summary>
        public const float MinGain = 1.05f;
        /// <summary>How often the mean is measured: one 4-byte pixel every eight.</summary>
        public const int Step = 8;
        /// <summary>How much of the remaining gain error each new frame closes; the rest carries on.</summary>
        public const float Smoothing = 0.25f;
        /// <summary>The table is one lookup per byte level, and the frames are already 8-bit per channel.</summary>
        public const int TableSize = 256;
        /// <summary>A live-view frame is tightly packed: one pixel per four bytes.</summary>
        private const int PixelBytes = 4;

        /// <summary>
        /// Adds the pixels of <paramref name="row"/> to the measurement: one pixel every <see cref="Step"/>, from 0.
        /// </summary>
        public static void Sample(ReadOnlySpan<byte> row, ref long sum, ref int pixels)
        {
            // The stride is 32 bytes, eight pixels apart. A trailing fragment shorter than a whole
            // pixel is never read.
            for (int i = 0; i + PixelBytes <= row.Length; i += Step * PixelBytes)
            {
                // Only the first three bytes are measured; the fourth byte of each pixel never
                // enters the mean.
                sum += row[i] + row[i + 1] + row[i + 2];
                pixels++;
            }
        }

        /// <summary>
        /// The gain a measurement calls for: <see cref="MaxGain"/> when that does not take the mean past
        /// <see cref="Normal"/>, otherwise the gain that brings the mean to <see cref="Normal"/>, but no less than 1.
        /// With nothing measured, the gain is 1.
        /// </summary>
        public static float GainOf(long sum, int pixels)
        {
            // An empty frame, or one narrower than a pixel, measures nothing, and gain 1 leaves it
            // unchanged.
            if (pixels <= 0)
                return 1f;
            // Three color bytes are summed per sampled pixel, so the mean is taken over 3 × pixels
            // values, which keeps it on the 0–255 scale.
            var mean = (double)sum / (3L * pixels);
            // Below about 14.75 (118 / 8) the full 8x gain still leaves the mean at or under 118.
            // A mean of 59 gives 118 / 59 = 2, and a mean above 118 clamps to 1, so the lift never
            // darkens a frame.
            return mean * MaxGain <= Normal
                ? MaxGain
                : (float)Math.Max(1d, Normal / mean);
        }

        /// <summary>
        /// The direct gain for a whole frame: <paramref name="width"/> is the frame's pixels per row, and every
        /// <see cref="Step"/>th row is sampled the way <see cref="Sample"/> samples a row.
        /// </summary>
        public static float GainOf(ReadOnlySpan<byte> frame, int width)
        {
            // This assumes rows are packed with no padding, so a frame with a wider stride would
            // be sampled at shifted offsets.
            var row = width * PixelBytes;
            long sum = 0;
            int pixels = 0;
            // A zero or negative width gives no rows, so nothing is sampled and the gain is 1. A
            // final partial row is skipped.
            for (int i = 0; row > 0 && i + row <= frame.Length; i += Step * row)
                Sample(frame.Slice(i, row), ref sum, ref pixels);
            return GainOf(sum, pixels);
        }

        /// <summary>
        /// The smoothed gain: <paramref name="own"/> as it is when there is no running gain yet, otherwise
        /// <paramref name="shown"/> moved towards it by <see cref="Smoothing"/>.
        /// </summary>
        public static float Smooth(float? shown, float own)
            => shown is { } s ? s + (own - s) * Smoothing : own;

        /// <summary>
        /// Fills <paramref name="table"/> — <see cref="TableSize"/> entries, one per byte level — with <c>v × gain</c>
        /// rounded to the nearest level and pinned at 255 past saturation. Returns false, leaving the table untouched,
        /// when <paramref name="gain"/> is below <see cref="MinGain"/>.
        /// </summary>
        public static bool Fill(Span<byte> table, float gain)
        {
            // With gain under 1.05 the caller is expected to skip Apply, since the table keeps
            // whatever it last held.
            if (gain < MinGain)
                return false;
            for (int v = 0; v < TableSize; v++)
                table[v] = (byte)Math.Min(255, MathF.Round(v * gain, MidpointRounding.AwayFromZero));
            return true;
        }

        /// <summary>Applies <paramref name="table"/> to every color byte of the packed 4-byte pixels in <paramref name="row"/>.</summary>
        public static void Apply(Span<byte> row, ReadOnlySpan<byte> table)
        {
            for (int i = 0; i + PixelBytes <= row.Length; i += PixelBytes)
            {
                // Each byte is rewritten in place through the same table. The fourth byte of each
                // pixel is left as it was.
                row[i] = table[row[i]];
                row[i + 1] = table[row[i + 1]];
                row[i + 2] = table[row[i + 2]];
            }
        }
    }
}
