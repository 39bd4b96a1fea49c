namespace SysaVan.CameraWorker.Ipc;

/// <summary>
/// MOVIE-mode purposes that the worker understands.
/// </summary>
public static class MoviePurposes
{
    /// <summary>
    /// These values are compared exactly, so they must match the host's purpose strings byte for
    /// byte.
    /// </summary>
    public const string Video = "video";
    public const string Slowmo = "slowmo";
    public const string Boomerang = "boomerang";

    /// <summary>Whether the worker understands the given purpose string.</summary>
    public static bool IsKnown(string? purpose) =>
        purpose is Video or Slowmo or Boomerang;
}
