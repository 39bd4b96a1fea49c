namespace SysaVan.Booth.Services.Capture.Studio;

/// <summary>The take modes a session runs, in the order the booth lists them.</summary>
public static class StudioTakeModes
{
    public static readonly IReadOnlyList<string> All = ["photos", "gif", "boomerang", "video", "slowmo"];

    /// <summary>Modes that film rather than shoot stills.</summary>
    public static bool IsMoving(string? mode) => mode is "boomerang" or "video" or "slowmo";

    /// <summary>Modes that run as a sequence of photos: photos and GIF.</summary>
    public static bool RunsAsPhotos(string? mode) => mode is "photos" or "gif";

    /// <summary>Only a photo session fills a print.</summary>
    public static bool TakesPrint(string? mode) => mode is "photos";
}
