using System.Text.Json;
using SysaVan.Booth.Models;

namespace SysaVan.Booth.Services.Capture.Studio;

/// <summary>
/// Rules for the active overlay version: which picture key it paints under, and whether a video's
/// overlay has a finished picture for the current version (<see cref="VideoPictureFor"/>).
/// </summary>
public static class StudioOverlay
{
    /// <summary>
    /// The element id every overlay picture key is filed under, whichever design it belongs to.
    /// </summary>
    public const string ElementId = "overlay";

    /// <summary>The frames a photo GIF chooses between.</summary>
    public const string Landscape = "photo_3x2";
    public const string Portrait = "photo_2x3";

    /// <summary>The video frames an overlay is rendered for.</summary>
    public const string Video16x9 = "video_16x9";
    public const string Video9x16 = "video_9x16";

    /// <summary>The overlay's picture key: a "print" design under the overlay's own id.</summary>
    public static StudioPictureKey Key(SyncStudioPart overlay, string variant) =>
        new("print", overlay.Id, ElementId, variant);

    /// <summary>
    /// The finished video's picture file when there is one — under this overlay's key, rendered
    /// for the current overlay version and present on disk. Null is the plain-video fallback.
    /// </summary>
    public static string? VideoPictureFor(StudioFiles files, string variant)
    {
        ArgumentNullException.ThrowIfNull(files);
        var overlay = files.Studio.Overlay;
        var key = Key(overlay, variant);
        // Keys are compared as whole records, so design type, id, element id and variant must all
        // match.
        var picture = files.Studio.Pictures.FirstOrDefault(picture =>
            new StudioPictureKey(picture.DesignType, picture.DesignId, picture.ElementId, picture.Variant) == key);
        // A picture rendered for an older design version is treated as absent, so a stale overlay
        // never plays over the video.
        var path = picture != null && picture.DesignVersion == overlay.DesignVersion ? files.PictureFor(key) : null;
        // The record alone isn't enough; a file missing on disk also falls back to plain video.
        return path != null && File.Exists(path) ? path : null;
    }

    /// <summary>
    /// The portrait side is read from the raw definition, so an overlay with elements only in
    /// portrait still counts.
    /// </summary>
    public static bool HasElements(StudioDesign overlay, SyncStudioPart part) =>
        overlay.Elements.Count > 0 || PortraitElements(part.Definition) > 0;

    private static int PortraitElements(JsonElement definition)
    {
        var elements = StudioJson.Get(StudioJson.Get(definition, "portrait"), "elements");
        // A missing or non-array portrait list counts as zero elements rather than failing.
        return elements.ValueKind == JsonValueKind.Array ? elements.GetArrayLength() : 0;
    }
}
