using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Services.Capture;
using SysaVan.Booth.Services.Capture.Studio;

namespace SysaVan.Booth.ViewModels.Capture;

/// <summary>
/// One studio screen ready to draw on the guest display: its design for the display's
/// orientation, the background, the studio's colours, and every element with its picture.
/// Text and buttons come drawn by the studio (its "screens" pictures); a start button may
/// also carry the face its print is drawn on (<see cref="StudioPreset.Faces"/>).
/// </summary>
public sealed record GuestDesignScreen(
    StudioDesign Design,
    GuestDesignBackground Background,
    GuestColors Colors,
    string Orientation,
    IReadOnlyList<GuestDesignPart> Parts)
{
    /// <summary>What a preset without this screen shows: its background colour alone.</summary>
    private static StudioDesign Empty => new(2, string.Empty, new StudioBackground("color", null, null), [], null!);

    public static GuestDesignScreen For(StudioPreset preset, StudioScreenKey screen, GuestDisplayInfo? display, ILogger log, Func<string, BitmapSource> read)
    {
        ArgumentNullException.ThrowIfNull(preset);
        var files = preset.Files;
        var orientation = preset.Screens.OrientationFor(display?.Orientation);
        var design = preset.Screens.Design(screen, orientation) ?? Empty;
        var colors = GuestColors.From(files.Studio.Colors);

        // A picture that can't be read leaves its element out of sight rather than the screen.
        BitmapSource? Picture(string? path, string what)
        {
            if (path is null) return null;
            try
            {
                return read(path);
            }
            catch (Exception ex)
            {
                log.LogWarning(ex, "Capture: the guest screen {Screen} couldn't read {What} {File}", screen, what, path);
                return null;
            }
        }

        string? Asset(string? id) => id is null ? null : files.FileFor(StudioFiles.AssetName(id));

        var back = design.Background;
        var background = new GuestDesignBackground(
            GuestColors.Parse(back.Color) ?? colors.Background,
            back.Type == "image" ? Picture(Asset(back.AssetId), "its background") : null,
            back.Type == "video" ? Asset(back.AssetId) : null);

        var parts = design.Elements.Select(element => element switch
        {
            StudioImageElement image => new GuestDesignPart(element, Picture(Asset(image.AssetId), image.Id), null),
            StudioTextElement or StudioButtonElement => new GuestDesignPart(
                element,
                Picture(files.PictureFor(new StudioPictureKey(StudioPictureKey.Screens, files.Studio.Screens.Id, element.Id, orientation)), element.Id),
                preset.Faces.TryGetValue(element.Id, out var face) ? Picture(face, element.Id + "'s print") : null),
            _ => new GuestDesignPart(element, null, null),
        }).ToList();

        return new GuestDesignScreen(design, background, colors, orientation, parts);
    }

    /// <summary>Reads a picture whole and lets go of the file, frozen so any thread may draw it.</summary>
    public static BitmapSource Decode(string path)
    {
        var picture = new BitmapImage();
        picture.BeginInit();
        picture.CacheOption = BitmapCacheOption.OnLoad;
        picture.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
        picture.UriSource = new Uri(path, UriKind.Absolute);
        picture.EndInit();
        picture.Freeze();
        return picture;
    }
}

/// <summary>The screen's background: its colour, and the picture or the looping video over it.</summary>
public sealed record GuestDesignBackground(Color Color, BitmapSource? Image, string? VideoPath);

/// <summary>One element of the screen with its picture and, for a start button, its print's face.</summary>
public sealed record GuestDesignPart(StudioElement Element, BitmapSource? Picture, BitmapSource? Face);
