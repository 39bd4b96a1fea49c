namespace SysaVan.Booth.Services.Capture;

/// <summary>
/// A guest's AI-consent answer: consent for photos and for video, plus the
/// chosen AI style and AI video.
/// </summary>
public sealed record AiConsentAnswer(bool Photo, bool Video, string? AiStyle, string? AiVideo)
{
    /// <summary>Whether the guest consented to anything at all.</summary>
    public bool Asks => Photo || Video;
}
