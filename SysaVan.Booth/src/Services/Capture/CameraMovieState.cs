using SysaVan.CameraWorker.Ipc;

namespace SysaVan.Booth.Services.Capture;

/// <summary>
/// What the camera, asked, can film right now: its movie dial, its card.
/// </summary>
public sealed record CameraMovieState(bool CanRecord, bool CanSwitch, bool InMovieMode,
    string? Card, long? CardFreeBytes, int SlowmoFps, bool SlowmoBakedIn)
{
    /// <summary>
    /// Copies the worker's movie event field for field into the booth's own record.
    /// </summary>
    internal static CameraMovieState From(MovieStateEvent movie) =>
        new(movie.CanRecord, movie.CanSwitch, movie.InMovieMode, movie.Card, movie.CardFreeBytes,
            movie.SlowmoFps, movie.SlowmoBakedIn);
}
