using SysaVan.Booth.Models;
using SysaVan.Booth.Services.Capture.Session;
using SysaVan.Booth.Services.Capture.Studio;

namespace SysaVan.Booth.Services.Capture;

/// <summary>One order's choice state: the AI offer, orientation, camera-mode ceiling, the
/// studio preset and the customer's AI consent. Equality is by value, so re-published copies
/// compare equal.</summary>
public sealed record CaptureChoiceOffer(
    bool AiOn,
    IReadOnlyList<SyncAiStyle> AiStyles,
    string Orientation,
    CameraModes CanRun = CameraModes.All,
    IReadOnlyList<SyncAiVideo>? AiVideos = null,
    StudioPreset? Preset = null,
    AiConsentEvent? Consent = null)
{
    /// <summary>The distribution-layer consent words.</summary>
    public SyncAiConsent? AiConsent => Consent?.Words;

    /// <summary>Whether the offer includes the effect.</summary>
    public bool Offers(string effectId) =>
        AiStyles.Any(style => string.Equals(style.EffectId, effectId, StringComparison.Ordinal));

    /// <summary>Whether the offer includes the effect as a video; never without consent words.</summary>
    public bool OffersVideo(string effectId) =>
        AiConsent is not null && AiVideos is { } videos
        && videos.Any(video => string.Equals(video.EffectId, effectId, StringComparison.Ordinal));

    /// <summary>The consent manifest for this offer: whether consent words are present, whether
    /// AI is on, the consent's choices, and the effect ids of the styles and videos on offer.</summary>
    public AiConsentManifest ConsentManifest() =>
        new(AiConsent is not null,
            AiOn,
            Consent?.AiSource,
            Consent?.UploadOriginals ?? false,
            Consent?.MakeSingles,
            [.. AiStyles.Select(style => style.EffectId)],
            [.. (AiVideos ?? []).Select(video => video.EffectId)]);

    /// <summary>Whether a button's video must fade: the offer carries no such video, or its
    /// print size can make no clip.</summary>
    public bool LacksVideo(StudioElement element) =>
        element is StudioButtonElement { Sets.Video: { } video } && (!OffersVideo(video) || PrintMakesNoClip(element));

    /// <summary>Whether the preset's print for this video button can make no clip at all.</summary>
    public bool PrintMakesNoClip(StudioElement element) =>
        element is StudioButtonElement { Sets.Video: not null, Sets.Print: { } print } &&
        Preset is { } preset &&
        !CaptureSessionAi.PrintMakesClip(preset.TryPrintFor(print)?.Design);

    /// <summary>A box's items as the show offers them: an AI box keeps only the effects this
    /// offer includes; other boxes keep their items verbatim.</summary>
    public IReadOnlyList<string> Items(StudioSmartElement box)
    {
        ArgumentNullException.ThrowIfNull(box);

        // Only the "ai" choice is filtered. Mode boxes and other boxes show their items as stored,
        // even items the offer lacks.
        if (!string.Equals(box.Choice, "ai", StringComparison.Ordinal)) return box.Items;

        // Items keep their stored order, and an item stays only if its effect id matches a style
        // exactly by ordinal comparison. An AI box can end up empty, and then CanTap reports it as
        // dead.
        return [.. box.Items.Where(Offers)];
    }

    /// <summary>Whether a choice set dims under the capture's camera modes.</summary>
    public bool Dims(string? sets, string? mode) => !CameraModeRules.Runs(CanRun, sets ?? mode);

    /// <summary>Whether a layout element has a dead tap here: faded, lacking its video, or
    /// moving a set the camera cannot run.</summary>
    public bool Dims(StudioElement element, string? item, string? mode)
    {
        ArgumentNullException.ThrowIfNull(element);

        // A faded button hides outright, and a missing video dims the button even when the camera
        // runs its set. The set check comes last, using the button's mode or the box item.
        return Fades(element) || LacksVideo(element)
            || Dims(SetsOf(element, item), mode);
    }

    /// <summary>Whether a button's sets are unknown, so the control hides.</summary>
    public static bool Fades(StudioElement element) => element is StudioButtonElement { Sets.Unknown: true };

    /// <summary>The camera modes a design asks of this capture that the camera cannot run:
    /// the readings of every non-faded tap, seeded with the mode itself unless the design has
    /// taps and no tap-anywhere area.</summary>
    public CameraModes CantRun(StudioDesign? design, string? mode)
    {
        // A design with taps but no tap-anywhere area starts from zero, so the bare mode counts
        // only when some tap or the whole surface can start it. Otherwise the mode itself is asked
        // of the camera.
        CameraModes run = design?.TapAnywhere is null
            && design?.Elements.Any(element => Taps(element).Any()) is true
            ? default
            : CameraModeRules.Of(mode);

        // Faded elements are left out because they hide and can never be tapped. A tap with no set
        // of its own falls back to the capture's mode.
        foreach (string? item in design?.Elements
                                    .Where(element => !Fades(element))
                                    .SelectMany(Taps) ?? [])
            run |= CameraModeRules.Of(item ?? mode);

        // Only the asked modes the camera lacks remain. For example, asking for two modes while
        // CanRun holds one of them leaves just the other.
        return run & ~CanRun;
    }

    /// <summary>Whether the design has a non-faded Start or Choose button whose video the
    /// offer cannot make.</summary>
    public bool CantRunAiVideo(StudioDesign? design) =>
        design?.Elements.Any(element => element is StudioButtonElement { Action: "start" or "choose" }
            && !Fades(element) && LacksVideo(element)) is true;

    /// <summary>Whether one sheet element is a live tap on this camera: a Start or Choose
    /// button while its sets run, an options box while one of its items does.</summary>
    public bool CanTap(StudioElement element, string? mode)
    {
        // Only Start and Choose buttons and options boxes count as taps. An options box stays live
        // while at least one of its items still runs.
        return element switch
        {
            StudioButtonElement { Action: "start" or "choose" } => !Dims(element, null, mode),
            StudioSmartElement { Kind: "options" } box => Items(box).Any(item => !Dims(box, item, mode)),
            _ => false,
        };
    }

    /// <summary>Whether a design has any live tap surface at all.</summary>
    public bool HasTap(StudioDesign? design, string? mode) =>
        design?.Elements.Any(element => CanTap(element, mode)) is true;

    /// <summary>Whether the whole surface starts the capture: the mode itself runs, and the
    /// design either has a tap-anywhere area or has neither live nor dimmed taps.</summary>
    public bool StartsOnAnyTap(StudioDesign? design, string? mode) =>
        !Dims(null, mode) && (design?.TapAnywhere is not null
            || !HasTap(design, mode)
            && !HasDimmed(design, mode));

    /// <summary>Whether a design can start at all on this camera — a live button or the
    /// release-anywhere surface.</summary>
    public bool CanStart(StudioDesign? design, string? mode) =>
        HasTap(design, mode) || StartsOnAnyTap(design, mode);

    /// <summary>The set a tapped element moves: a button's own sheet mode, or a mode box's
    /// item (the item IS the mode).</summary>
    private static string? SetsOf(StudioElement element, string? item) => element switch
    {
        StudioButtonElement button => button.Sets?.Mode,
        StudioSmartElement { Choice: "mode" } => item,
        _ => null,
    };

    /// <summary>The sets one element's taps would express: a Start or Choose button's own
    /// sets, or one per item of an options box.</summary>
    private IEnumerable<string?> Taps(StudioElement element) => element switch
    {
        StudioButtonElement { Action: "start" or "choose" } button => [SetsOf(button, null)],
        StudioSmartElement { Kind: "options" } box => Items(box).Select(item => SetsOf(box, item)),
        _ => [],
    };

    /// <summary>Whether any tap surface dims here.</summary>
    private bool HasDimmed(StudioDesign? design, string? mode) => design?.Elements.Any(element => element switch
    {
        StudioButtonElement { Action: "start" or "choose" } => Dims(element, null, mode),
        StudioSmartElement { Kind: "options" } box =>
            Items(box).Any(item => Dims(box, item, mode)),
        _ => false,
    }) is true;
}
