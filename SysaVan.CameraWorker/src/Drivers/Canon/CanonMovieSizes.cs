namespace SysaVan.CameraWorker.Drivers.Canon;

/// <summary>One movie format, read apart from its code: <c>CameraMovieSize</c> packs the frame layout and
/// the rate.</summary>
internal readonly record struct CanonMovieSize(uint Code, int Width, int Height, double Fps);

/// <summary>What each movie size code means — and which ones a job should choose between.</summary>
/// <remarks>
/// A movie size code packs a frame layout, a frame rate and a compression; a job picks among the codes the
/// camera offers.
/// </remarks>
internal static class CanonMovieSizes
{
    // A video takes at most 30 fps; a boomerang at most 60 fps.
    private const double MostVideoFps = 30d;
    /// <summary>
    /// A boomerang may take up to 60 fps, so 50 and 59.94 qualify; 100 fps and up are left to slow
    /// motion.
    /// </summary>
    private const double MostBoomerangFps = 60d;

    // Frame layout, bits 16–19: 0 = 1920×1080 (Full HD), 1 = 1280×720 (HD).
    private static readonly Dictionary<uint, (int Width, int Height)> _frames = new()
    {
        [0] = (1920, 1080), [1] = (1280, 720),
    };

    // Frame rate, bits 8–11.
    private static readonly Dictionary<uint, double> _rates = new()
    {
        [2] = 23.98, [3] = 24, [4] = 25, [5] = 29.97, [6] = 50, [7] = 59.94, [8] = 100, [9] = 119.88,
        [10] = 150, [11] = 179.82, [12] = 200, [13] = 239.76,
    };

    /// <summary>The size behind <paramref name="code"/>, or <c>false</c> for a code whose frame layout or
    /// rate this reading does not know (among them <c>0</c>, what non-movie bodies report).</summary>
    public static bool TryRead(uint code, out CanonMovieSize size)
    {
        // Cleared first so a false return leaves no partly read size behind.
        size = default;

        // Both the layout nibble and the rate nibble must be known; a code such as 0x00020000 has
        // layout 2 and is skipped even though its rate nibble is 0.
        if (!_frames.TryGetValue((code >> 16) & 0xf, out var frames) || !_rates.TryGetValue((code >> 8) & 0xf, out var fps))
            return false;

        // The original code is kept so Pick hands back exactly what the camera offered.
        size = new CanonMovieSize(code, frames.Width, frames.Height, fps);
        return true;
    }

    /// <summary>
    /// Choose the code a job should switch the camera to, from those it offers.
    /// </summary>
    /// <param name="purpose">The capture-profile flag: <c>slowmo</c>, <c>boomerang</c>, anything else for a video.</param>
    /// <returns>The code to push at the camera — always one the caller already holds, never one invented here.</returns>
    /// <remarks>
    /// <para><b>A video</b> takes the largest frame at no more than 30 fps, then the fastest rate.</para>
    /// <para><b>A boomerang</b> takes the largest frame at no more than 60 fps, then the fastest rate.</para>
    /// <para><b>A slow motion</b> takes the fastest rate, then the largest frame.</para>
    /// </remarks>
    public static CanonMovieSize? Pick(string purpose, IEnumerable<uint> codes)
    {
        // Codes that cannot be read drop out here, so an empty or wholly unknown list yields null
        // rather than an error.
        var sized = codes.Select(code => TryRead(code, out var s) ? s as CanonMovieSize? : null)
                         .OfType<CanonMovieSize>();

        // Slow motion has no rate ceiling; video and boomerang filter by rate first, so a camera
        // offering only 100 fps and up gets null for a video.
        var ordered = purpose switch
        {
            "slowmo" => sized.OrderByDescending(s => s.Fps).ThenByDescending(s => s.Height),
            "boomerang" => sized.Where(s => s.Fps <= MostBoomerangFps).OrderByDescending(s => s.Height).ThenByDescending(s => s.Fps),
            _ => sized.Where(s => s.Fps <= MostVideoFps).OrderByDescending(s => s.Height).ThenByDescending(s => s.Fps),
        };

        // Of the sizes that tie, the one whose compression ranks first.
        return ordered.ThenBy(s => CompressionRank(s.Code)).Select(s => s as CanonMovieSize?).FirstOrDefault();
    }

    /// <summary>The slow-motion rate the fastest readable code allows — <c>120</c> from 100 fps up,
    /// <c>60</c> from 50 fps up, <c>0</c> otherwise (also when no code can be read).</summary>
    public static int SlowmoFps(IEnumerable<uint> codes) =>
        (int)Math.Round(codes.Select(code => TryRead(code, out var size) ? size.Fps : 0d).DefaultIfEmpty(0).Max()) switch
        {
            >= 100 => 120,
            >= 50 => 60,
            _ => 0, // 30 fps or none at all
        };

    /// <summary>Where a size's compression byte sorts among ties — <c>0</c> first.</summary>
    private static int CompressionRank(uint code) => (code & 0xff) switch
    {
        0x30 => 0,
        0x31 => 1,
        0x00 => 2,
        _ => 3,
    };
}
