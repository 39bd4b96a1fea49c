using System.Text;
using SysaVan.Booth.Models;

namespace SysaVan.Booth.Services.Compositing;

/// <summary>
/// The resolved job the <see cref="VideoClipComposer"/> does: it turns a mounted clip into a finished share file.
/// </summary>
/// <remarks>
/// The plan is pure: the clip's numbers come in, and the <c>ffmpeg</c> arguments come out.
///
/// <para>A <b>slo-mo</b> clip filmed at 90 fps and above plays four times slower, one at 45 to under 90 fps plays
/// twice as slow, and a slower one is kept at its own pace. A <b>boomerang</b> plays a cut of the clip forwards
/// and then backwards, at the file's own rate up to 60 fps and sampled down to at most 60 fps above that.</para>
///
/// <para>Sizes keep their shapes: landscape is <c>1920x1080</c>, and a slo-mo clip 720 short or less is
/// <c>1280x720</c>. Portrait mirrors both, as <c>1080x1920</c> and <c>720x1280</c>.</para>
/// </remarks>
internal sealed record VideoClipPlan(
    VideoClipPurpose Purpose,
    int Width,
    int Height,
    int Turn,
    FrameRate Rate,
    int Slowdown,
    bool BakedIn,
    BoomerangCut? Cut,
    bool Sound,
    TimeSpan Duration)
{
    /// <summary>Landscape's long side.</summary>
    public const int LongSide = 1920;

    /// <summary>Landscape's short side.</summary>
    public const int ShortSide = 1080;

    /// <summary>The small slo-mo shape's long side.</summary>
    public const int SmallLongSide = 1280;

    /// <summary>The small slo-mo shape's short side.</summary>
    public const int SmallShortSide = 720;

    public const double MinFps = 1, MaxFps = 240;

    /// <summary>The file rates from which a slo-mo clip is slowed four times and twice.</summary>
    public const double FourTimesFromFps = 90, TwiceFromFps = 45;

    /// <summary>How many times its recorded length a clip must run to count as already slowed down.</summary>
    public const double BakedInLonger = 3;

    /// <summary>The boomerang's highest play rate - a file filmed faster is sampled down to it.</summary>
    public const double BoomerangMaxFps = 60;

    /// <summary>The level of the looks' HALD squares (<see cref="HaldLooks"/>): 512 px a side, a 64-step cube.</summary>
    public const int HaldLevel = 8;

    /// <summary>The fewest frames a boomerang cut may keep.</summary>
    public const int BoomerangMinFrames = 3;

    /// <summary>The share files' video and audio bitrates.</summary>
    private const string VideoBitrate = "6M", AudioBitrate = "128k";

    /// <summary>How much of the clip's start a boomerang skips.</summary>
    public static readonly TimeSpan BoomerangSkip = TimeSpan.FromSeconds(0.3);

    /// <summary>How long the boomerang's forward pass lasts.</summary>
    public static readonly TimeSpan BoomerangKeep = TimeSpan.FromSeconds(1L);

    /// <summary>
    /// Whether the clip's picture is a quarter-turn from landscape.
    /// </summary>
    private static bool IsQuarter(int degrees)
        => ((degrees % 180) + 180) % 180 == 90;

    /// <summary>
    /// Resolves a clip's job from the clip's own numbers, or says why the booth won't take it.
    /// </summary>
    public static (VideoClipPlan? Plan, string? Unusable) Of(VideoClipRequest request, ClipProbe probe)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(probe);

        if (probe.Width <= 0 || probe.Height <= 0)
            return (null, "the clip has no picture size");
        // A missing rate and a rate outside 1 to 240 fps are both rejected; the message shows 0
        // when the rate is missing.
        if (probe.Rate is not { } fileRate || fileRate.Fps is < MinFps or > MaxFps)
            return (null, FormattableString.Invariant($"the clip's frame rate ({probe.Rate?.Fps ?? 0:0.###}) isn't from {MinFps} to {MaxFps}"));

        var turn = MountTurn(request.Mount);
        var frame = (Width: probe.Width, Height: probe.Height);
        // A mount turn replaces the file's own rotation tag; only with no mount turn does the
        // recorded rotation decide whether the picture is on its side.
        var quarter = IsQuarter(turn == 0 ? probe.Rotation : turn);
        // Width and height swap before portrait is decided, so a 1920x1080 file turned 90 degrees
        // counts as 1080x1920 portrait.
        if (quarter) (frame.Width, frame.Height) = (frame.Height, frame.Width);
        var portrait = frame.Height > frame.Width;
        // Only a slo-mo clip whose short side is 720 or less takes the small shape. A 1280x720
        // clip gives 1280x720, or 720x1280 when portrait.
        var fast = request.Purpose is VideoClipPurpose.Slowmo && Math.Min(frame.Width, frame.Height) <= SmallShortSide;
        var longSide = fast ? SmallLongSide : LongSide;
        var shortSide = fast ? SmallShortSide : ShortSide;
        var width = portrait ? shortSide : longSide;
        var height = portrait ? longSide : shortSide;

        return request.Purpose switch
        {
            VideoClipPurpose.Slowmo => Slowing(),
            VideoClipPurpose.Boomerang => Cutting(),
            _ => (new(VideoClipPurpose.Video, width, height, turn, fileRate, 1, false, null,
                request.Sound && probe.HasAudio, probe.Length), null),
        };

        (VideoClipPlan? Plan, string? Unusable) Slowing()
        {
            // For 120 fps, the factor is 4, so the plan plays at 30 fps and runs four times the
            // probe length.
            var slowdown = SlowdownOf(fileRate.Fps, probe.Length, request.Recorded, out var bakedIn);
            return (new(request.Purpose, width, height, turn, fileRate.DividedBy(slowdown), slowdown, bakedIn, null,
                false, probe.Length * slowdown), null);
        }

        (VideoClipPlan? Plan, string? Unusable) Cutting()
        {
            var cut = CutOf(fileRate, probe.Frames, probe.Length, out var playRate);
            return cut is null
                ? (null, FormattableString.Invariant($"the clip is too short for a boomerang ({probe.Length.TotalSeconds:0.###} s at {fileRate.Fps:0.###} fps)"))
                : (new(request.Purpose, width, height, turn, playRate, 1, false, cut, false,
                    TimeSpan.FromSeconds(cut.Frames / playRate.Fps)), null);
        }
    }

    /// <summary>
    /// The slow-down factor for a slo-mo clip's file rate: four times from 90 fps, twice from 45 fps and none
    /// below. A clip left at its own pace counts as already slowed down when it runs at least
    /// <see cref="BakedInLonger"/> times its recorded length.
    /// </summary>
    internal static int SlowdownOf(double fps, TimeSpan length, TimeSpan recorded, out bool bakedIn)
    {
        bakedIn = false;
        if (fps >= FourTimesFromFps) return 4;
        if (fps >= TwiceFromFps) return 2;
        bakedIn = IsBakedIn(length, recorded);
        return 1;
    }

    /// <summary>
    /// A zero or negative recorded length never counts as baked in.
    /// </summary>
    internal static bool IsBakedIn(TimeSpan length, TimeSpan recorded)
        => recorded > TimeSpan.Zero && length.TotalSeconds >= BakedInLonger * recorded.TotalSeconds;

    /// <summary>
    /// The quarter-turn a camera mount asks for; see <see cref="CameraMounts.TurnOf"/>.
    /// </summary>
    internal static int MountTurn(string? mount) => CameraMounts.TurnOf(mount);

    /// <summary>
    /// The boomerang's cut over a file: how many file frames it skips and keeps, how often it samples them,
    /// and how many frames the finished loop plays - or null when too few frames are left.
    /// </summary>
    internal static BoomerangCut? CutOf(FrameRate fileRate, long fileFrames, TimeSpan length,
        out FrameRate rate)
    {
        var fileFps = fileRate.Fps;
        // Files filmed faster than the play rate are sampled down to it; slower ones keep their own rate.
        var every = fileFps > BoomerangMaxFps ? (int)Math.Ceiling(fileFps / BoomerangMaxFps) : 1;
        rate = fileRate.DividedBy(every);
        // With no frame count in the probe, the count is estimated from length times rate.
        var frames = fileFrames > 0 ? fileFrames : (long)Math.Round(length.TotalSeconds * fileFps);
        // Keep counts play frames and Skip counts file frames. At 240 fps that gives keep 60 and
        // skip 72.
        var keep = (int)Math.Round(BoomerangKeep.TotalSeconds * rate.Fps);
        var skip = (int)Math.Round(BoomerangSkip.TotalSeconds * fileFps);

        // A clip shorter than the keep window plays all it has; one that is only short of the skip skips less.
        if (frames < keep * (long)every)
        {
            // A 40-frame file at 30 fps with keep 30 is not short; a 20-frame one keeps all 20 and
            // skips none.
            keep = (int)(frames / every);
            skip = 0;
        }
        else if (frames < skip + keep * (long)every)
        {
            // Skip shrinks so that skip plus the kept file frames ends exactly at the file's last
            // frame.
            skip = (int)(frames - keep * (long)every);
        }

        // Fewer than three frames cannot make a forward and reverse pass once the turning frames
        // are dropped.
        if (keep < BoomerangMinFrames) return null;

        var order = BoomerangComposer.PlayOrder(keep, rate.Fps);
        return new BoomerangCut(skip, keep * every, every, keep, order.Count);
    }

    /// <summary>The ffmpeg arguments that render this plan into an MP4 at the output path.</summary>
    public IReadOnlyList<string> Arguments(string clip, string? hald, string? overlay, string outputPath)
    {
        var args = new List<string>
        {
            "-nostdin",
            "-hide_banner",
            "-loglevel", "error"
        };

        // The mount turn is applied in the graph, so ffmpeg must not also apply the file's
        // rotation tag, or the picture would be turned twice.
        if (Turn != 0) args.Add("-noautorotate");
        args.AddRange(["-i", clip]);
        if (hald is not null) args.AddRange(["-i", hald]);
        if (overlay is not null) args.AddRange(["-i", overlay]);

        args.AddRange(["-filter_complex", Graph(hald is not null, overlay is not null), "-map", "[out]"]);
        // Only a plain video can carry sound, taken from the clip's first audio stream; slo-mo and
        // boomerang are always silent.
        args.AddRange(Sound ? ["-map", "0:a:0", "-c:a", "aac", "-b:a", AudioBitrate] : ["-an"]);
        // Each built frame goes out once, and the file carries no metadata from the source.
        args.AddRange(
        [
            "-c:v", "libopenh264", "-b:v", VideoBitrate,
            "-colorspace", "bt709", "-color_primaries", "bt709", "-color_trc", "bt709", "-color_range", "tv",
            "-fps_mode", "passthrough",
            "-map_metadata", "-1", "-movflags", "+faststart",
            "-f", "mp4", "-y", outputPath
        ]);
        return args;
    }

    /// <summary>The filter graph: the boomerang's cut or the slow-down, a constant rate, the mount's turn, the
    /// scale and pad to the output size, then the optional look and overlay, and finally bt709 yuv420p.</summary>
    internal string Graph(bool look, bool overlay)
    {
        var graph = new StringBuilder();
        var steps = new List<string>();
        var rate = Rate.ToString();

        if (Cut is { } cut)
        {
            // Keeps every Every-th file frame. For a 240 fps file, Every is 4 and 60 fps remain.
            var period = cut.Every > 1 ? FormattableString.Invariant($",select='not(mod(n,{cut.Every}))'") : string.Empty;

            graph.Append(FormattableString.Invariant(
                $"[0:v]trim=start_frame={cut.Skip}:end_frame={cut.Skip + cut.Keep}{period},setpts=PTS-STARTPTS,split[f][b];"));
            // The forward pass followed by its reverse, without repeating the turning frames.
            graph.Append("[b]trim=start_frame=1,reverse,trim=start_frame=1,setpts=PTS-STARTPTS[r];");
            graph.Append("[f][r]concat=n=2:v=1:a=0");

            // The loop filter's count is extra repeats, so one less than the number of passes is
            // asked for, and nothing is added for a single pass.
            var loops = cut.Frames / cut.Loop;
            if (loops > 1) steps.Add(FormattableString.Invariant($"loop=loop={loops - 1}:size={cut.Loop}:start=0"));
            // Timestamps are rebuilt from the frame index at the exact play rate. At 30000/1001
            // each frame lands 1001/30000 s after the last.
            steps.Add(FormattableString.Invariant($"setpts=N*{Rate.Denominator}/{Rate.Numerator}/TB"));
        }
        else
        {
            graph.Append("[0:v]");
            // A 2x or 4x slow-down stretches the clip by staying on each frame its factor longer.
            if (Purpose == VideoClipPurpose.Slowmo)
                steps.Add(Slowdown > 1 ? $"setpts={Slowdown}*(PTS-STARTPTS)" : "setpts=PTS-STARTPTS");
        }

        steps.Add($"fps={rate}");

        // The mount's quarter turns; the half turn is spelled out as a horizontal plus a vertical flip.
        switch (Turn)
        {
            case 90: steps.Add("transpose=clock"); break;
            case 180: steps.Add("hflip"); steps.Add("vflip"); break;
            case 270: steps.Add("transpose=cclock"); break;
        }

        // The look and overlay are applied in RGB. The last scale converts back to bt709
        // limited-range yuv420p for the encoder.
        var colour = look || overlay ? ",format=rgb24" : "";
        steps.Add($"scale={Width}:{Height}:force_original_aspect_ratio=decrease:force_divisible_by=2{colour}");
        steps.Add($"pad={Width}:{Height}:(ow-iw)/2:(oh-ih)/2:black");
        steps.Add("setsar=1");

        // Joins the concat output to the shared step chain; the slow-down path already ends in a
        // pad label.
        if (Cut is not null) graph.Append(',');
        graph.AppendJoin(',', steps);

        // Input indexes follow the "-i" order in Arguments: the clip is 0, a look is 1, and the
        // overlay is 1 or 2 after it.
        var input = 1;
        if (look)
        {
            graph.Append("[sized];[sized][").Append(input).Append(":v]haldclut");
            input++;
        }

        if (overlay) graph.Append("[looked];[looked][").Append(input).Append(":v]overlay=0:0:format=rgb");

        graph.Append(",scale=out_color_matrix=bt709:out_range=tv,format=yuv420p[out]");
        return graph.ToString();
    }
}

/// <summary>A clip frame rate as its exact, reduced rational.</summary>
internal readonly record struct FrameRate(long Numerator, long Denominator)
{
    public double Fps => (double)Numerator / Denominator;

    /// <summary>
    /// Times must be positive, or the rate gets a zero or negative denominator.
    /// </summary>
    public FrameRate DividedBy(int times) => Reduced(Numerator, Denominator * times);

    public static FrameRate? Parse(string? text)
    {
        var parts = (text ?? string.Empty).Split('/');
        return parts.Length is not 2
            || !long.TryParse(parts[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var num)
            || !long.TryParse(parts[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var den)
            || num <= 0 || den <= 0
                ? null
                : Reduced(num, den);
    }

    /// <summary>
    /// Invariant formatting keeps the "n/d" text the same in every culture for ffmpeg's fps filter.
    /// </summary>
    public override string ToString() => FormattableString.Invariant($"{Numerator}/{Denominator}");

    private static FrameRate Reduced(long numerator, long denominator)
    {
        long a = numerator, b = denominator;
        while (b != 0) (a, b) = (b, a % b);
        return new(numerator / a, denominator / a);
    }
}
