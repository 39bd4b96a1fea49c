using SysaVan.Booth.Services.Capture.Studio;
using Microsoft.Extensions.Logging;

namespace SysaVan.Booth.Services.Capture.Session;

/// <summary>The photo session's AI read — of the event's tap and of the print's shape.</summary>
public static class CaptureSessionAi
{
    /// <summary>
    /// The AI the tap asks for, gated by the event's offer. No pick, or "off", stays as it is;
    /// an event with AI off reads as <c>null</c>; a style the offer doesn't carry in its own list
    /// reads as "off", so the session runs without AI and says so.
    /// </summary>
    public static string? ForTap(string? ai, CaptureChoiceOffer offer, ILogger log)
    {
        ArgumentNullException.ThrowIfNull(offer);
        ArgumentNullException.ThrowIfNull(log);
        // A missing pick or "off" passes through before the offer is checked, so even with the
        // event's AI disabled "off" stays "off" and null stays null.
        if (ai is null or "off")
        {
            return ai;
        }
        // An event with AI off gives null, not "off". This keeps it apart from the case below,
        // where a style was refused.
        if (!offer.AiOn)
        {
            log.LogInformation("Capture: the event's AI is off; the tap's AI style {Style} is ignored", ai);
            return null;
        }
        if (offer.Offers(ai))
        {
            return ai;
        }
        log.LogWarning(
            "Capture: the tap's AI style {Style} isn't in the event's synced styles; its session has no AI", ai);
        // A style the event doesn't offer becomes "off", so the session runs without AI and the
        // warning above records why.
        return "off";
    }

    /// <summary>
    /// The video the tap asks for: kept only when the mode runs as photos, the print has exactly
    /// one photo window, and the session's AI style is "off"; otherwise <c>null</c>.
    /// </summary>
    public static string? VideoFor(string? video, string mode, StudioDesign print, string? aiStyle)
    {
        ArgumentNullException.ThrowIfNull(print);
        // All four conditions must hold. For example, a photo-mode session with one window and AI
        // "off" keeps its video, while the same session with an AI style, or with a null style,
        // gets null.
        return video is not null && StudioTakeModes.RunsAsPhotos(mode) && HasOnePhotoWindow(print) &&
            string.Equals(aiStyle, "off", StringComparison.Ordinal)
                ? video
                : null;
    }

    /// <summary>The print has exactly one photo window.</summary>
    public static bool HasOnePhotoWindow(StudioDesign print)
    {
        ArgumentNullException.ThrowIfNull(print);
        // This counts only photo window elements, so zero or two windows both give false.
        return print.Elements.OfType<StudioPhotoWindowElement>().Count() == 1;
    }

    /// <summary>
    /// Whether the print is a 4×6 portrait or landscape artboard with exactly one photo window.
    /// </summary>
    public static bool PrintMakesClip(StudioDesign? print) =>
        print is not null &&
        print.Artboard is "print_4x6_portrait" or "print_4x6_landscape" &&
        HasOnePhotoWindow(print);
}
