namespace SysaVan.Booth.Services.Capture;

// What the host vouches for: the consent flags from its own settings plus the campaign's
// transformable styles and videos.
public sealed record AiConsentManifest(
    bool AiConsent,
    bool AutoTransformEnabled,
    // null = originals; "originals"/"singles" = only that kind.
    string AiSource,
    bool UploadOriginals,
    string MakeSingles,
    IReadOnlyList<string> AiStyles,
    IReadOnlyList<string> AiVideos);

// What one session is actually asking for: the take mode, how many print windows it has,
// the chosen style and the video, if any.
public sealed record AiConsentSession(string Mode, int PrintWindows, string AiStyle, string? Video);
