using SysaVan.Booth.Services.Capture.Studio;

namespace SysaVan.Booth.Services.Capture;

// Decides, from what the host vouches for and what one session asks for, whether a take may be
// transformed and whether its GIF may be. Pure policy, no I/O.
public static class CaptureAiConsent
{
    // The consent file's format version.
    public const int AiConsentFormat = 1;

    // The consent file's two outcomes.
    public const string MakeOutcome = "make";
    public const string CancelOutcome = "cancel";

    // aiSource's accepted spellings; anything else grants nothing.
    private const string AiSourceOriginals = "originals";
    private const string AiSourceSingles = "singles";

    private const string OffStyle = "off";

    /// <summary>
    /// Both answers need AiConsent; willAiPhoto carries the session style only when true, else "off",
    /// and the video only when willAiGif is true.
    /// </summary>
    public static AiConsentAnswer For(AiConsentManifest manifest, AiConsentSession session)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(session);

        // The two outcomes are exclusive for a non-null style: willAiGif needs "off", which
        // willAiPhoto rejects.
        string? style = session.AiStyle;

        // A missing style is let through; an explicit one must be one the campaign offers and not
        // "off". And the take must write the kind of file the campaign transforms.
        bool willAiPhoto = manifest.AiConsent
            && manifest.AutoTransformEnabled
            && WritesAiKind(session.Mode, manifest.AiSource, manifest.UploadOriginals, manifest.MakeSingles)
            && (style is null
                || !string.Equals(style, OffStyle, StringComparison.Ordinal)
                    && manifest.AiStyles.Contains(style, StringComparer.Ordinal));

        // GIFs are transformed only for a consented video on a one-window photo take whose
        // photo style is off.
        bool willAiGif =
            manifest.AiConsent
            && session.Video is { } video
            && manifest.AiVideos.Contains(video, StringComparer.Ordinal)
            && StudioTakeModes.RunsAsPhotos(session.Mode)
            && session.PrintWindows == 1
            && string.Equals(style, OffStyle, StringComparison.Ordinal);

        // The null-forgiving style is only reached when willAiPhoto holds; a null style there passes
        // through as null.
        return new AiConsentAnswer(willAiPhoto, willAiGif, willAiPhoto ? style! : OffStyle, willAiGif ? session.Video : null);
    }

    // Moving takes write video, which no campaign transforms. Otherwise aiSource decides:
    // originals count when they're uploaded, singles when they're made (plain or with overlay).
    public static bool WritesAiKind(string? mode, string? aiSource, bool uploadOriginals, string? makeSingles)
    {
        // Moving modes return false before aiSource is looked at, whatever the upload or singles
        // settings.
        if (StudioTakeModes.IsMoving(mode)) return false;

        // A null aiSource is treated as "originals"; matching is case-sensitive, so "Singles"
        // grants nothing.
        return (aiSource ?? AiSourceOriginals) switch
        {
            AiSourceOriginals => uploadOriginals,
            AiSourceSingles => makeSingles is "plain" or "overlay",
            _ => false,
        };
    }
}
