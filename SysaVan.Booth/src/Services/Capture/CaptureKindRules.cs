using SysaVan.Booth.Models;

namespace SysaVan.Booth.Services.Capture;

/// <summary>Which capture kinds guests see and which the AI makes over. Pure rules.</summary>
public static class CaptureKindRules
{
    /// <summary>Whether a guest may be shown an output of <paramref name="kind"/>.</summary>
    public static bool Surfaces(SyncCaptureGuestVisible visible, string? kind) => kind switch
    {
        "print" => visible.Output,
        "single" => visible.Singles,
        "gif" or "boomerang" => visible.Gif,
        "original" => visible.Originals,
        "video" or "slowmo" => visible.Video,
        _ => false,
    };

    public static bool Surfaces(SyncCapture capture, string? kind) => Surfaces(capture.GuestVisible, kind);

    /// <summary>The kind the AI makes over for an aiSource: originals or singles; null for anything else.</summary>
    public static string? TransformedKind(string? aiSource) => aiSource switch
    {
        "originals" => "original",
        "singles" => "single",
        _ => null,
    };

    /// <summary>Whether the event's AI call runs on this capture: transforming is on and the capture writes the kind it takes.</summary>
    public static bool UsesAiCall(SyncBranding branding, SyncCapture capture) =>
        branding.AutoTransformEnabled
        && CaptureAiConsent.WritesAiKind(null, capture.AiSource, capture.UploadOriginals, capture.MakeSingles);

    public static bool IsTransformedPhoto(SyncBranding branding, SyncCapture capture, string? kind) =>
        kind is not null && UsesAiCall(branding, capture)
        && string.Equals(kind, TransformedKind(capture.AiSource), StringComparison.Ordinal);

    /// <summary>
    /// The originals a station lists: the kinds guests may see, and dropped files. Where only AI
    /// versions show, the AI's kind and dropped files give way to their versions, except a
    /// session that turned the style off, which gets none.
    /// </summary>
    public static CaptureKindFilter StationOriginals(SyncCapture capture, string visibility)
    {
        var shown = CaptureKinds.All.Where(kind => Surfaces(capture, kind)).ToHashSet(StringComparer.Ordinal);
        if (!string.Equals(visibility, "transformed_only", StringComparison.Ordinal))
            return new CaptureKindFilter(noKind: true, shown);
        var ai = TransformedKind(capture.AiSource);
        if (ai is not null && shown.Remove(ai))
            return new CaptureKindFilter(noKind: false, shown, whenAiOff: ai);
        return new CaptureKindFilter(noKind: false, shown);
    }
}
