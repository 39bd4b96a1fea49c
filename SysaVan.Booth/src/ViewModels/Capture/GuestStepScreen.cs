using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SysaVan.Booth.ViewModels.Capture;

/// <summary>
/// The Guest screen's current content, as a bindable snapshot: the step it shows,
/// what human action it offers, and which optional elements it dims. Built per
/// flow-step snapshot — the step's design element when the design has one, the
/// step-kind codespace when it does not (design 5 section 8, 4.2 section 2).
/// </summary>
public sealed partial class GuestStepScreen : ObservableObject
{
    /// <summary>
    /// No argument is checked; Kind is expected to be one of the codespace values listed on Kind.
    /// </summary>
    public GuestStepScreen(string stepId, string kind, string title, GuestDesignScreen? design = null)
    {
        StepId = stepId;
        Kind = kind;
        Title = title;
        Design = design;
    }

    public string StepId { get; }

    /// <summary>
    /// The step's codespace ([[5]] section 8.2): "buttons", "tile_pick", "notice",
    /// "qr", "image", "chosen", "messages", or "start" — what the snapshots show,
    /// whether the design sheet defines a matching element or not.
    /// </summary>
    public string Kind { get; }

    public string Title { get; }

    /// <summary>The design sheet's element for this step, or null when the design
    /// does not define one (then the step-kind codespace is what is shown).</summary>
    public GuestDesignScreen? Design { get; }

    /// <summary>The element draws the tray's camera frame inside its own sheet frame
    /// (design 5 section 8.3, 4.2 section 4.2) — the chosen element's inset
    /// viewport; the view repaints the sheet with the frame punched through. The
    /// opening screen's frame is the whole canvas and stays behind its sheet.</summary>
    public bool DrawsVideo { get; init; }

    /// <summary>
    /// Starts empty rather than null, so Offers, Shows, Dims and TilesOf never need a null check.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<GuestButton> _buttons = Array.Empty<GuestButton>();

    /// <summary>Selection boxes and their on-screen tiles, declaration order —
    /// absent when the design does not define them (gallery: pick_one_of_n).</summary>
    [ObservableProperty]
    private IReadOnlyList<GuestTile> _tiles = Array.Empty<GuestTile>();

    /// <summary>Design element ids the view renders dimmed — the step's
    /// clears_on_enter, filtered to declared elements (snapshot has overlay_text;
    /// add_image and overlay_qr are cleared but undeclared, so nothing dims).</summary>
    [ObservableProperty]
    private IReadOnlyList<string> _dimmedElements = Array.Empty<string>();

    /// <summary>The screen offers this action — an enabled button wires it.</summary>
    public bool Offers(string action) =>
        Buttons.Any(button => !button.Dimmed && string.Equals(button.Action, action, StringComparison.Ordinal));

    /// <summary>The design element is dimmed on this step.</summary>
    public bool Dims(string elementId) => DimmedElements.Contains(elementId, StringComparer.Ordinal);

    /// <summary>The box's tiles in declaration (on-screen, left-to-right) order —
    /// empty for a box the design does not define.</summary>
    public IReadOnlyList<GuestTile> TilesOf(string box) =>
        [.. Tiles.Where(tile => string.Equals(tile.Box, box, StringComparison.Ordinal))];

    /// <summary>The step shows this action as a button — an enabled one, a dimmed
    /// one, or one the design does not define at all (the step-kind codespace shows
    /// every action the guest can take; design 5 section 8).</summary>
    public bool Shows(string action) => Buttons.Any(button => string.Equals(button.Action, action, StringComparison.Ordinal));
}

/// <summary>
/// One Guest button — the label the sheet shows and the human action it starts.
/// </summary>
/// <param name="Dimmed">
/// The step's flow_status_present bindings aim at everything but this action (Lab
/// L20, design 5 section 8.1: button.dimmed present = greyed, locked) — it stays on
/// the sheet but its tap does nothing. Only the design-defined elements carry it;
/// the step-kind codespace is the full action vocabulary.
/// </param>
public sealed record GuestButton(string Action, string Label)
{
    /// <summary>
    /// An init property, outside the record's positional parameters, so it takes part in equality
    /// but not in the deconstructor.
    /// </summary>
    public bool Dimmed { get; init; }
}

/// <summary>
/// One tile of a small repeated layout (gallery: Your shots) — its selection box,
/// the selectable item behind it by id, and what to show on it. Label and Picture
/// are absent where resolution has not wired them: the gallery's label goes unset
/// (image_labels = "no") and its pictures are left to the flow (3.2 Step A — the
/// send path's tile-N binding is unresolved). Dimmed means the step's
/// flow_status_present has this tile locked (Lab L120/L140 present = greyed, tile
/// 3 with its one shot): the tap does nothing, same as a dimmed button.
/// </summary>
public sealed record GuestTile(string Box, string Item, string Label)
{
    /// <summary>
    /// Null means no picture has been set for the tile; the view then draws it without one.
    /// </summary>
    public string? Picture { get; init; }

    public bool Dimmed { get; init; }
}

/// <summary>
/// The kiosk flow's THINKING and FAIL_SAFE notices are built once, at the kiosk
/// (PhotoBoothFlow.KioskNotices), so the dev buttons show exactly what the kiosk
/// shows — there is one wording, not two copies that drift.
/// </summary>
public sealed record GuestNoticeScreen(string Text);

/// <summary>
/// The Guest screen's closed sample — design closed.png, its top-right badge banned
/// in Full screen — with the theme's resolved colours drawn behind the view's
/// palette doc, so the dashboard dev button shows the day's tint.
/// </summary>
public sealed record GuestClosedScreen(string Title, string Line, GuestColors Colors)
{
    /// <summary>The view's sheet colours for this sample (design 3.4) — the palette
    /// doc chrome plus the kiosk's flat sheet colours.</summary>
    public GuestSheetLook Look => GuestSheetLook.From(Colors);

    /// <summary>The theme's background_colour behind the sheet, frozen.</summary>
    public Brush Background
    {
        get
        {
            // A new brush on each read, frozen so it is read-only and can be used from any thread;
            // because it is new each time, two reads never compare equal by reference.
            var brush = new SolidColorBrush(Colors.Background);
            brush.Freeze();
            return brush;
        }
    }
}
