namespace SysaVan.Booth.ViewModels.Capture;

/// <summary>
/// What the sheet shows of one capture: the photo, the loop, its poster still, and
/// whether the loop was not made.
/// </summary>
public sealed record GuestPreview(string? Photo, string? Loop, string? Poster, bool LoopNotMade)
{
    /// <summary>Whether the loop is a video clip.</summary>
    public bool VideoClip { get; init; }

    /// <summary>Whether the loop has sound.</summary>
    public bool Sound { get; init; }

    /// <summary>What is on screen before anything has been captured.</summary>
    public static readonly GuestPreview None = new(null, null, null, LoopNotMade: false);
}
