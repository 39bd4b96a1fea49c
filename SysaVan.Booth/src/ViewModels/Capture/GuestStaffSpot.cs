using System.Windows.Media.Imaging;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Services.Capture;
using SysaVan.Booth.Services.Capture.Studio;

namespace SysaVan.Booth.ViewModels.Capture;

/// <summary>
/// One design's Staff Button on one orientation — its box and, when it has one, the picture
/// the button shows — or no spot at all.
/// </summary>
/// <remarks>
/// <see cref="For"/> folds the preset, the orientation, and the picture into the built value.
/// </remarks>
/// <param name="Box">The button's rectangle on the orientation's design screen.</param>
/// <param name="Orientation">The orientation the box was read for.</param>
/// <param name="Picture">The button's picture, decoded; null when it has none, its opacity is zero,
/// or it can't be read.</param>
/// <param name="Opacity">Its opacity.</param>
public sealed record GuestStaffSpot(StudioBox Box, string Orientation, BitmapSource? Picture, double Opacity)
{
    /// <summary>
    /// The Staff Button on <paramref name="display"/>'s screen, or no spot when that orientation
    /// carries no button at all.
    /// </summary>
    /// <param name="preset">The design the spot is for.</param>
    /// <param name="display">The guest's display block; may be null.</param>
    /// <param name="log">For a picture that can't be read, which leaves the box to answer on its own.</param>
    /// <param name="read">
    /// Decodes a picture by file; defaults to <c>GuestDesignScreen.Decode</c>.
    /// </param>
    public static GuestStaffSpot? For(StudioPreset preset, GuestDisplayInfo? display, ILogger log, Func<string, BitmapSource?>? read = null)
    {
        StudioScreens screens = preset.Screens;
        // An orientation is resolved even when display is null.
        string orientation = screens.OrientationFor(display?.Orientation);

        // Without a box for this orientation there is no spot. The picture is optional, but the
        // box is not.
        if (screens.Staff is not { } staff || staff.For(orientation) is not { } box)
            return null;

        BitmapSource? picture;

        // A zero opacity skips decoding entirely, and the spot keeps a null picture.
        if (staff.AssetId is { } assetId && staff.Opacity > 0)
            picture = PictureOf(preset.Files, assetId, log, read ?? GuestDesignScreen.Decode);
        else
            picture = null;

        return new GuestStaffSpot(box, orientation, picture, staff.Opacity);
    }

    /// <summary>
    /// The picture behind the Staff Button's id in <paramref name="files"/>'s design, decoded.
    /// </summary>
    /// <param name="files">The preset's extracted files; its design holds the id's file.</param>
    /// <param name="assetId">The id <see cref="For"/> read from the preset's screens.</param>
    /// <param name="log">For a picture that is missing or can't be read.</param>
    /// <param name="read">The seam <see cref="For"/> takes.</param>
    /// <remarks>
    /// A stale id reads as no picture, with a warning, rather than an error.
    /// </remarks>
    private static BitmapSource? PictureOf(StudioFiles files, string assetId, ILogger log, Func<string, BitmapSource?> read)
    {
        string? path = files.FileFor(StudioFiles.AssetName(assetId));
        if (path is null)
        {
            // A missing asset returns null, so the button still answers without a picture.
            log.LogWarning("Capture: the Staff Button's picture {Asset} isn't in design {Design}; the spot still works", assetId, files.Studio.Screens.Id);
            return null;
        }

        // Any failure from read is swallowed here. A bad picture never stops the spot from being
        // built.
        try
        {
            return read(path);
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "Capture: the Staff Button's picture {File} couldn't be read; the spot still works", path);
            return null;
        }
    }
}
