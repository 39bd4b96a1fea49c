using SysaVan.Booth.Models;

namespace SysaVan.Booth.Services.Capture.Kiosk;

/// <summary>What the start screen offers a guest: whether the session may start at all, what would stop it, and whether no AI video is being made.</summary>
public sealed record GuestStartCheck(bool CanStart, CameraModes CantRun, bool NoAiVideo)
{
    /// <summary>The start button faded: the session can't start, and there is no reason to report.</summary>
    public bool Faded => !CanStart && CantRun == CameraModes.None && !NoAiVideo;

    /// <summary>May start; nothing to report.</summary>
    public static GuestStartCheck Starts { get; } = new(true, CameraModes.None, false);
}
