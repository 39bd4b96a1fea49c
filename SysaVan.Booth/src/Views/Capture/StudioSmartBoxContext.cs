using System.Windows;
using System.Windows.Controls;
using SysaVan.Booth.Services.Capture.Studio;
using SysaVan.Booth.ViewModels.Capture;

namespace SysaVan.Booth.Views.Capture;

/// <summary>
/// Everything a box needs to turn its element and the screen's conditions into what it
/// draws and does.
/// </summary>
public sealed record StudioSmartBoxContext(
    StudioSmartElement Element,
    GuestStepScreen Screen,
    GuestColors Colors,
    GuestScreenViewModel? Host)
{
    /// <summary>
    /// What the running screen has lived through so far. Null where there is no running
    /// state - a box built then shows its placeholder.
    /// </summary>
    public GuestSmartState? Smart { get; init; }
}

/// <summary>
/// One per studio element kind. A specialist builds its widget for the given context.
/// </summary>
public interface IStudioSmartBox
{
    FrameworkElement Create(StudioSmartBoxContext context);
}

/// <summary>
/// Builds the boxes a screen asks for, by element kind. A kind this build does not know,
/// or a box that fails to build, falls back to a plain placeholder, so a studio designed
/// against a newer build still shows something sensible here.
/// </summary>
public sealed class StudioSmartBoxes
{
    private readonly IReadOnlyDictionary<string, IStudioSmartBox> _byKind;

    public StudioSmartBoxes(IReadOnlyDictionary<string, IStudioSmartBox> byKind)
    {
        _byKind = byKind;
    }

    /// <summary>
    /// Several kinds share one PreviewBox instance, so a box must keep no per-screen state of its
    /// own.
    /// </summary>
    public static readonly StudioSmartBoxes Default = new(new Dictionary<string, IStudioSmartBox>(StringComparer.Ordinal)
    {
        ["live_view"] = new LiveViewBox(),
        ["countdown"] = new CountdownBox(),
        ["thumbnails"] = new ThumbnailsBox(),
        ["status_line"] = new StatusLineBox(),
        ["qr"] = new QrBox(),
        ["strip_preview"] = new PreviewBox(),
        ["photo_preview"] = new PreviewBox(),
        ["copies"] = new CopiesBox(),
        ["options"] = new OptionsBox(),
        ["recording"] = new RecordingBox(),
        ["clip"] = new PreviewBox(),
    });

    public FrameworkElement Create(StudioSmartBoxContext context)
    {
        // Keys compare ordinally in the default set, so a kind differing only in case finds no box
        // and gets the placeholder.
        if (_byKind.TryGetValue(context.Element.Kind, out var box))
        {
            try
            {
                return box.Create(context);
            }
            catch (Exception ex)
            {
                // The failure is reported and swallowed, so one broken box never stops the screen
                // from building; with no host it is dropped silently.
                context.Host?.ScreenProblem($"the {context.Element.Kind} box {context.Element.Id}", ex);
            }
        }

        return Placeholder(context.Colors);
    }

    /// <summary>
    /// A plain dark fill with no content, so an unknown or failed element still covers its marked
    /// area.
    /// </summary>
    internal static FrameworkElement Placeholder(GuestColors colors) =>
        new Border { Background = new System.Windows.Media.SolidColorBrush(colors.Dark) };
}
