using System.Text.Json;
using System.Text.Json.Serialization;

namespace SysaVan.Booth.Services.Capture.Studio;

/// <summary>
/// The session's generative direction, from the Look chooser.
///   <c>style</c> names the session template's look service, the preview's first concept is
///     generated twice server-side: a plain take and a vision direction built off it by
///     reference editing. Null is no AI, the overlay art is used as made.
///   <c>pick</c>  names the session's sketch assets (each with a .prompt.txt beside it),
///     keeping the egg's own style, when the preview lands on a design concept the editor
///     produces one fresh take from each of these sketches. Null falls back to facts-bound
///     mutation of the whole design. Only one of the two applies per session.
/// </summary>
public sealed record StudioSessionAi(string? Style, IReadOnlyList<string>? Pick)
{
    /// <summary>No AI: the overlay art and background are printed exactly as authored.</summary>
    public static StudioSessionAi Off { get; } = new(null, null);

    /// <summary>No look AI, style lessons still measure from the final overlay.</summary>
    public bool IsOff => Style is null && Pick is null;

    /// <summary>
    /// Every style lesson the session asks about: the single look from <c>look.txt</c>,
    /// or every picked sketch. Empty when there is no AI.
    /// </summary>
    public IReadOnlyList<string> StyleIds => Style is not null ? [Style] : Pick ?? [];
}

/// <summary>
/// A templates/&lt;id&gt;/session/&lt;collection&gt;/preview.json, the artist's recording of one
/// session print: the part of it the button strip needs. Owned by the magic-egg studio,
/// which records it from a print and the session index reads it back.
/// </summary>
public sealed record StudioButtonPreview(IReadOnlyList<string> AssetIds);

/// <summary>
/// The canvas's three chooser axes, each naming one option in the scene as snapshotted
/// into the experience's book: a place on the service's printer menu, a Look row, and
/// the one AI checkbox the chooser has. Absence means the mini's own setting wins, so a
/// session on the pre-chooser edition prints exactly as it did before any of these
/// existed. Plain values, mergeable as two clicks that became one.
///
/// print, look, ai and mode are the canvas's four axes. video is a canvas surface,
/// the chooser's VIDEO OUT switch: portrait out the engine's ffmpeg crop or original,
/// looping and trimming the session's gifs. Backgrounds say both, a Booth row is a
/// video surface, a print is a print. All are snapshotted per collection with the book.
/// </summary>
public sealed record StudioChoiceSets(string? Print, string? Look, string? Ai, string? Mode, string? Video = null)
{
    /// <summary>Nothing chosen yet: every mini keeps its own defaults.</summary>
    public static StudioChoiceSets None { get; } = new(null, null, null, null, null);

    /// <summary>True when this sat came from an edition that grew a new axis after it.</summary>
    [JsonIgnore]
    public bool Unknown { get; init; }

    /// <summary>One choice alone, by its axis name.</summary>
    public static StudioChoiceSets Of(string choice, string value) => choice switch
    {
        "print" => None with { Print = value },
        "look" => None with { Look = value },
        "ai" => None with { Ai = value },
        "mode" => None with { Mode = value },
        _ => None,
    };

    /// <summary>Two sets merged, the later one winning each axis it names.</summary>
    public StudioChoiceSets Then(StudioChoiceSets later) => new(
        later.Print ?? Print, later.Look ?? Look, later.Ai ?? Ai, later.Mode ?? Mode, later.Video ?? Video);
}

/// <summary>
/// A choice strip: the chooser's own options, each a real surface on the canvas. Print
/// names the service's menu choices, Look the Look rows, Ai the AI checkbox, Mode the
/// Booth menu. Labels double as the value the book records against the choice.
/// </summary>
public sealed record StudioSmartElement : StudioElement
{
    /// <summary>
    /// Read as the strip's axis name, like the names StudioChoiceSets.Of accepts; nothing in these
    /// records checks the value.
    /// </summary>
    public required string Kind { get; init; }

    /// <summary>
    /// The printer the session chooses, the payment button renders it from the service's
    /// connection. Absent, the strip is the service's printer image.
    /// </summary>
    public string? Choice { get; init; }
    /// <summary>
    /// Starts empty rather than null, so a strip read without items can be walked without a null
    /// check and simply shows no options.
    /// </summary>
    public IReadOnlyList<string> Items { get; init; } = [];
    /// <summary>
    /// On unless a layout turns it off, so an older layout that never wrote this flag keeps its
    /// labels showing.
    /// </summary>
    public bool ShowNames { get; init; } = true;
}

/// <summary>
/// A shot the service's print menu has, placed on the canvas.
///   <c>shot</c>  SHOT N (1-based): this menu button previews shot N's art on its own
///   window and prints N copies, the engine is given the same N. {n} in the button's
///   name stands for the shot on services with two prints.
/// </summary>
public sealed record StudioPhotoWindowElement : StudioElement
{
    /// <summary>
    /// Required and 1-based, and StudioDesign.Shots takes the highest value across its windows.
    /// Windows for shots 1 and 3 alone give Shots 3, not 2, and nothing here rejects a zero or
    /// negative shot.
    /// </summary>
    public required int Shot { get; init; }
}

/// <summary>
/// One orientation's composed screen: the artist's background image plus the canvas's
/// elements in chooser-capture pixels, for this printer at this orientation. Element x/y
/// is top-left, per page like everything else page-relative in the layout. tapAnywhere is
/// the advance rule: which button a tap on empty desk follows, home or the first button.
/// </summary>
public sealed record StudioDesign(
    int Version,
    string Artboard,
    StudioBackground Background,
    IReadOnlyList<StudioElement> Elements,
    string TapAnywhere)
{
    /// <summary>Photo windows the design needs: its highest shot across the elements.</summary>
    public int Shots => Elements.OfType<StudioPhotoWindowElement>().Select(window => window.Shot).DefaultIfEmpty(0).Max();
}

/// <summary>One collection's screens, one per orientation the print service supports.</summary>
public sealed record StudioScreenPair(StudioDesign Landscape, StudioDesign Portrait)
{
    /// <summary>
    /// Optional, and a nested pair of its own, so a collection without a video version leaves it
    /// null and keeps the landscape and portrait screens. Being a pair, it could carry its own
    /// Video too; nothing here stops that nesting.
    /// </summary>
    public StudioScreenPair? Video { get; init; }

    /// <summary>The screen for the mini's printer class, landscape when nothing tells otherwise.</summary>
    public StudioDesign For(string orientation)
        => string.Equals(orientation, "portrait", StringComparison.Ordinal) ? Portrait : Landscape;
}
