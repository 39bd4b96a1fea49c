using SysaVan.CameraWorker.Ipc;

namespace SysaVan.Booth.Services.Capture;

/// <summary>
/// Which capture modes a camera can run, from its reported capabilities and movie state.
/// </summary>
public static class CameraModeRules
{
    /// <summary>What <paramref name="status"/> shows; a report without a camera shows all.</summary>
    public static CameraModes For(CameraStatus status, bool videoClips)
    {
        ArgumentNullException.ThrowIfNull(status);
        var capabilities = status.Camera?.Capabilities;
        if (capabilities is null)
        {
            // Without a camera report there is nothing to rule on, so the menu stays whole rather
            // than empty.
            return CameraModes.All;
        }
        // A camera without movie capability has its movie state ignored, so a stray report cannot
        // open movie modes.
        var movie = capabilities.Movie ? status.Movie : null;
        // A movie camera that reports no movie state films: only a report that says it
        // cannot changes the menu.
        var films = capabilities.Movie && (movie is null || Films(movie));

        var modes = CameraModes.None;
        // With clips off, boomerang runs from burst stills, so stills stay on whatever the dial
        // says.
        if (!videoClips || !OnMovieDial(movie))
        {
            // A movie camera on its movie dial runs no stills.
            modes |= CameraModes.Photos | CameraModes.Gif;
        }
        // Boomerang follows filming when clips are on and burst shooting when they are off.
        if (videoClips ? films : capabilities.Burst)
        {
            modes |= CameraModes.Boomerang;
        }
        if (films)
        {
            modes |= CameraModes.Video;
        }
        // An absent movie report lets slow motion through, as it does plain video.
        if (films && (movie is null || FilmsSlowmo(movie)))
        {
            modes |= CameraModes.Slowmo;
        }
        return modes;
    }

    /// <summary>
    /// The mode an endpoint films in. Stills names and movie endpoints resolve to their
    /// mode; anything unknown stills.
    /// </summary>
    public static CameraModes Of(string mode) => mode switch
    {
        "gif" => CameraModes.Gif,
        "boomerang" => CameraModes.Boomerang,
        "video" => CameraModes.Video,
        "slowmo" => CameraModes.Slowmo,
        _ => CameraModes.Photos
    };

    /// <summary>Whether <paramref name="modes"/> include the mode of <paramref name="mode"/>.</summary>
    public static bool Runs(this CameraModes modes, string mode)
    {
        return (modes & Of(mode)) != 0;
    }

    /// <summary>What the camera must report before a movie endpoint may ask.</summary>
    public static bool Films(CameraMovieState movie)
    {
        ArgumentNullException.ThrowIfNull(movie);
        // The card must read exactly "ok"; a null or any other card state blocks filming.
        return movie.CanRecord && movie.Card == "ok" && (movie.CanSwitch || movie.InMovieMode);
    }

    /// <summary>
    /// The camera is on its movie dial: no still mode reachable. An absent report is not.
    /// </summary>
    public static bool OnMovieDial(CameraMovieState? movie)
    {
        // A camera that can switch is never counted as on the dial, since a still mode stays
        // reachable.
        return movie is not null && !movie.CanSwitch && movie.InMovieMode;
    }

    // Slow motion needs 60 fps or more; a camera that reports no rate is let through.
    private static bool FilmsSlowmo(CameraMovieState movie)
    {
        // Zero means no rate reported, so 30 blocks slow motion and 0 or 60 allow it.
        return movie.SlowmoFps >= 60 || movie.SlowmoFps == 0;
    }
}
