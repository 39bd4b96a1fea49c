namespace SysaVan.Booth.Services.Capture.Session;

/// <summary>
/// What the capture pipeline is doing just now: the activity, the shot in progress,
/// until when it runs, and the photos taken so far.
/// </summary>
public sealed record CaptureEngineState(
    CaptureActivity Activity,
    int? Shot,
    DateTimeOffset? Until,
    IReadOnlyDictionary<int, string> Photos) {
    /// <summary>The idle state — nothing on screen, the camera standing by.</summary>
    public static readonly CaptureEngineState Idle = new(
        CaptureActivity.None,
        null,
        null,
        new Dictionary<int, string>());

    /// <summary>What the camera produced for the shot.</summary>
    public IReadOnlyList<CaptureOutput> Outputs { get; init; } = [];

    /// <summary>The camera has shot and reported back.</summary>
    public bool OutputsMade { get; init; }

    /// <summary>When the shot goes; <see langword="null"/> when nothing is in the air.</summary>
    public DateTimeOffset? FiresAt { get; init; }

    /// <summary>The camera is focusing toward the shot.</summary>
    public bool Focusing { get; init; }

    /// <summary>When the current visit's shots were all ready; <see langword="null"/> while
    /// a shot is in progress.</summary>
    public DateTimeOffset? DoneFrom { get; init; }

    /// <summary>The visitor kept the last shot on the review screen.</summary>
    public bool Kept { get; init; }

    /// <summary>A look the visitor chose from the review screen.</summary>
    public string? AiStyle { get; init; }

    /// <summary>A video look chosen for a video shot.</summary>
    public string? AiVideo { get; init; }
}

/// <summary>One thing a capture left behind: a role (<c>camera.video</c>,
/// <c>boomerang</c>, <c>photo</c>), the shot number for photos, the landed file, and
/// its copy inside the session's kept folder.</summary>
public sealed record CaptureOutput(
    string Role,
    int? Number,
    string? Path,
    string? KeptPath);

/// <summary>What a shot needs out of the camera, as the wall text says it.</summary>
public static class CaptureProblemLines
{
    /// <summary>The camera can't make the boomerang's run-up.</summary>
    public const string NoBurst = "The camera can't record boomerangs.";
    /// <summary>The camera has no movie mode.</summary>
    public const string NoVideos = "The camera can't record videos.";
    /// <summary>No movie mode, for videos and boomerangs alike.</summary>
    public const string NoVideosOrBoomerangs = "The camera can't record videos or boomerangs.";
    /// <summary>Videos need a card the camera lacks.</summary>
    public const string VideoNeedsCard = "Video needs a memory card in the camera";
    /// <summary>Boomerangs need a card the camera lacks.</summary>
    public const string BoomerangNeedsCard = "Boomerang needs a memory card in the camera";
    /// <summary>Videos and boomerangs need a card the camera lacks.</summary>
    public const string VideoAndBoomerangNeedCard = "Video and boomerang need a memory card in the camera";
    /// <summary>The card is out of room.</summary>
    public const string CardFull = "Card full";
    /// <summary>Videos with the dial off movie.</summary>
    public const string DialToMovieForVideos = "Turn the camera's dial to movie mode for videos";
    /// <summary>Boomerangs with the dial off movie.</summary>
    public const string DialToMovieForBoomerangs = "Turn the camera's dial to movie mode for boomerangs";
    /// <summary>Videos and boomerangs with the dial off movie.</summary>
    public const string DialToMovieForBoth = "Turn the camera's dial to movie mode for videos and boomerangs";
    /// <summary>Photos with the dial on movie.</summary>
    public const string DialToPhoto = "Turn the camera's dial to a photo mode for photos";
    /// <summary>The video shot produced nothing.</summary>
    public const string VideoNotRecorded = "The last video couldn't be recorded";
    /// <summary>The boomerang shot produced nothing.</summary>
    public const string BoomerangNotRecorded = "The last boomerang couldn't be recorded";
    /// <summary>Both shots of the visit produced nothing.</summary>
    public const string VideoOrBoomerangNotRecorded = "The last video or boomerang couldn't be recorded";
    /// <summary>The video landed but wouldn't come off the camera.</summary>
    public const string VideoNotCopied = "The last video couldn't be copied from the camera";
    /// <summary>Boomerang lost to a download fault.</summary>
    public const string BoomerangNotCopied = "The last boomerang couldn't be copied from the camera";
    /// <summary>Both lost to a download fault.</summary>
    public const string VideoOrBoomerangNotCopied = "The last video or boomerang couldn't be copied from the camera";

    /// <summary>
    /// What stops the visit, in the words the wall shows. Only problems are listed;
    /// an empty list means the camera can run the chosen modes.
    /// </summary>
    /// <param name="startCantRun">Modes the camera is known not to be able to start.</param>
    public static IReadOnlyList<string> For(
        CameraStatus status,
        bool videoClips,
        IReadOnlyCollection<string> modes,
        CameraModes startCantRun)
    {
        ArgumentNullException.ThrowIfNull(status);
        ArgumentNullException.ThrowIfNull(modes);
        var lines = new List<string>();
        // Without video clips a boomerang is built from a burst, so a failed burst start is
        // reported before the camera's state is looked at; this line can appear even when the
        // camera isn't ready.
        if (!videoClips && (startCantRun & CameraModes.Boomerang) != 0)
        {
            lines.Add(NoBurst);
        }
        // Until the camera is ready and has reported its identity and capabilities, nothing more
        // can be judged, so only the burst line, if any, comes back.
        if (status.State != CameraState.Ready || status.Camera is not { } identity || identity.Capabilities is not { } caps)
        {
            return lines;
        }
        var videos = modes.Contains("video") || modes.Contains("slowmo");
        // Boomerangs count as movie work only when they are made from video clips; otherwise they
        // stay out of every movie-mode check below.
        var boomerang = videoClips && modes.Contains("boomerang");
        // Movie status is ignored when the capabilities say there is no movie mode, so a stale
        // status can't produce card or dial lines.
        var movie = caps.Movie ? status.Movie : null;
        if (videos || boomerang)
        {
            // A camera that reports movie mode but can't record gets the same line as one with no
            // movie mode, and the card and dial checks are skipped, since they could not help.
            if (!caps.Movie || movie is { CanRecord: false })
            {
                lines.Add(Named(videos, boomerang, NoVideosOrBoomerangs, NoVideos, NoBurst));
            }
            else if (movie is not null)
            {
                // A full card gives the one card line regardless of which modes were asked for;
                // any card state other than "full" or "ok" counts as no card.
                if (movie.Card == "full")
                {
                    lines.Add(CardFull);
                }
                else if (movie.Card != "ok")
                {
                    lines.Add(Named(videos, boomerang, VideoAndBoomerangNeedCard, VideoNeedsCard, BoomerangNeedsCard));
                }
                // The dial matters only when the camera can't switch to movie mode itself.
                if (!movie.CanSwitch && !movie.InMovieMode)
                {
                    lines.Add(Named(videos, boomerang, DialToMovieForBoth, DialToMovieForVideos, DialToMovieForBoomerangs));
                }
            }
            // The last movie fault is reported whenever videos or boomerangs are asked for, even
            // when movie status is missing. A record failure outranks a download failure, so at
            // most one of the two lines appears.
            if (status.MovieProblem == "recordFailed")
            {
                lines.Add(Named(videos, boomerang, VideoOrBoomerangNotRecorded, VideoNotRecorded, BoomerangNotRecorded));
            }
            else if (status.MovieProblem == "downloadFailed")
            {
                lines.Add(Named(videos, boomerang, VideoOrBoomerangNotCopied, VideoNotCopied, BoomerangNotCopied));
            }
        }
        // Photos and GIFs need the dial off movie only when boomerangs come from video clips,
        // which suggests the dial is left on movie for them. This can add a line alongside the
        // movie dial line above.
        if (videoClips && CameraModeRules.OnMovieDial(movie)
            && (modes.Contains("photos") || modes.Contains("gif")))
        {
            lines.Add(DialToPhoto);
        }
        return lines;
    }

    /// <summary>Picks the line that names what the visit asks for: both, videos only, or
    /// boomerangs only.</summary>
    private static string Named(bool videos, bool boomerangs, string both, string videosOnly, string boomerangsOnly)
    {
        if (videos && boomerangs)
        {
            return both;
        }
        // Reached with neither flag set would return the boomerang line; callers only use this
        // once videos or boomerangs have been asked for.
        return videos ? videosOnly : boomerangsOnly;
    }
}
