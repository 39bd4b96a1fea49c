using System;
using System.Collections.Generic;
using System.Linq;
using SixLabors.ImageSharp;

namespace SysaVan.Booth.Services.Compositing;

/// <summary>
/// The layouts the booth can print on: the built-in strips and cards, and
/// the checks an operator's own template has to pass.
/// </summary>
public static class PrintLayouts
{
    /// <summary>A 2x6-inch photo strip, three photos.</summary>
    public const string Strip3 = "strip-3";
    /// <summary>A 2x6-inch photo strip, four photos.</summary>
    public const string Strip4 = "strip-4";
    /// <summary>A 4x6-inch card with one photo.</summary>
    public const string FourBySix1 = "4x6-1";
    /// <summary>A 4x6-inch card with two photos.</summary>
    public const string FourBySix2 = "4x6-2";
    /// <summary>A 4x6-inch card with four photos.</summary>
    public const string FourBySix4 = "4x6-4";
    /// <summary>The operator's own layout.</summary>
    public const string Custom = "custom";

    /// <summary>The template version this build reads and writes.</summary>
    public const int TemplateVersion = 1;
    /// <summary>The most slots one template may have.</summary>
    public const int MaxSlots = 10;
    /// <summary>The highest shot number a slot may name.</summary>
    public const int MaxShot = 10;
    /// <summary>The most a slot may be turned, either way, in degrees.</summary>
    public const double MaxRotation = 360;

    /// <summary>
    /// At 300 dpi, 2 in gives 600 px and 6 in gives 1800 px; the 4x6 card gives 1200 by 1800.
    /// </summary>
    public const int StripWidth = 600, StripHeight = 1800;       // 2x6 in, portrait
    public const int CardShortSide = 1200, CardLongSide = 1800;  // 4x6 in, portrait

    /// <summary>
    /// Each slot is 405 px tall with a 30 px margin and gap: 30+405=435, plus 30 gives 465. The
    /// caption band ends at 1335+435=1770, leaving the same 30 px at the bottom.
    /// </summary>
    private static readonly PrintLayout _strip3 = new(
        Strip3, StripWidth, StripHeight, new[]
        {
            Slot(30, 30, 540, 405, 1),
            Slot(30, 465, 540, 405, 2),
            Slot(30, 900, 540, 405, 3),
        }, CaptionBand: new Rectangle(30, 1335, 540, 435));

    /// <summary>
    /// Four 360 px slots with 30 px gaps; the caption band ends at 1590+180=1770, which leaves a 30
    /// px bottom margin.
    /// </summary>
    private static readonly PrintLayout _strip4 = new(
        Strip4, StripWidth, StripHeight, new[]
        {
            Slot(30, 30, 540, 360, 1),
            Slot(30, 420, 540, 360, 2),
            Slot(30, 810, 540, 360, 3),
            Slot(30, 1200, 540, 360, 4),
        }, CaptionBand: new Rectangle(30, 1590, 540, 180));

    /// <summary>
    /// A 45 px margin all round: 1200-2*45=1110 and 1800-2*45=1710.
    /// </summary>
    private static readonly PrintLayout _oneUpUpright = new(
        FourBySix1, CardShortSide, CardLongSide, new[]
        {
            Slot(45, 45, 1110, 1710, 1),
        });

    private static readonly PrintLayout _oneUpLandscape = new(
        FourBySix1, CardLongSide, CardShortSide, new[]
        {
            Slot(45, 45, 1710, 1110, 1),
        });

    /// <summary>
    /// Two 840 px slots with a 30 px gap: 45+840=885, plus 30 gives 915, and 915+840=1755 leaves 45
    /// px at the far edge.
    /// </summary>
    private static readonly PrintLayout _twoUpUpright = new(
        FourBySix2, CardShortSide, CardLongSide, new[]
        {
            Slot(45, 45, 1110, 840, 1),
            Slot(45, 915, 1110, 840, 2),
        });

    private static readonly PrintLayout _twoUpLandscape = new(
        FourBySix2, CardLongSide, CardShortSide, new[]
        {
            Slot(45, 45, 840, 1110, 1),
            Slot(915, 45, 840, 1110, 2),
        });

    /// <summary>
    /// 540 px columns: 45+540=585, plus a 30 px gap gives 615, and 615+540=1155 leaves 45 px at the
    /// right.
    /// </summary>
    private static readonly PrintLayout _fourUpUpright = new(
        FourBySix4, CardShortSide, CardLongSide, new[]
        {
            Slot(45, 45, 540, 840, 1),
            Slot(615, 45, 540, 840, 2),
            Slot(45, 915, 540, 840, 3),
            Slot(615, 915, 540, 840, 4),
        });

    private static readonly PrintLayout _fourUpLandscape = new(
        FourBySix4, CardLongSide, CardShortSide, new[]
        {
            Slot(45, 45, 840, 540, 1),
            Slot(915, 45, 840, 540, 2),
            Slot(45, 615, 840, 540, 3),
            Slot(915, 615, 840, 540, 4),
        });

    /// <summary>
    /// The built-in layout for an id, suited to the shots' orientation —
    /// or null for an id this build doesn't know.
    /// </summary>
    public static PrintLayout? Preset(string id, bool landscapeShots) => id switch
    {
        Strip3 => _strip3,
        Strip4 => _strip4,
        FourBySix1 => landscapeShots ? _oneUpLandscape : _oneUpUpright,
        FourBySix2 => landscapeShots ? _twoUpUpright : _twoUpLandscape,
        FourBySix4 => landscapeShots ? _fourUpLandscape : _fourUpUpright,
        _ => null,
    };

    /// <summary>The built-in layout id for a shot count; a four-photo strip beyond three.</summary>
    public static string? FallbackFor(int shotCount) => shotCount switch
    {
        <= 1 => FourBySix1,
        2 => FourBySix2,
        3 => Strip3,
        _ => Strip4,
    };

    /// <summary>
    /// <paramref name="operatorLayout"/>'s slots on whichever paper they
    /// lie on; otherwise <paramref name="preset"/> as given — with a
    /// reason when an operator layout is there but unusable.
    /// </summary>
    /// <remarks>
    /// Slots that lie only on the turned paper are placed on
    /// <paramref name="turned"/>; in every other case the preset's paper is used.
    /// </remarks>
    internal static (PrintLayout Layout, string? Skipped) WithOperatorSlots(
        PrintLayout preset, PrintLayout turned,
        LayoutTemplate? operatorLayout)
    {
        // A missing operator layout and one with no slots are treated alike. The preset is used
        // with no reason given, since there is nothing to report.
        var slots = operatorLayout?.Slots;
        if (slots is not { Count: > 0 })
            return (preset, null);

        // Slots is non-null here only when the operator layout is, so the null-forgiving access
        // cannot fail. The version is checked before anything reads the slots.
        if (CheckVersion(operatorLayout!.Version) is { } problem)
            return (preset, problem);

        // Slots equal to either built-in arrangement need no checks and keep the preset's paper.
        if (slots.SequenceEqual(preset.Slots) || slots.SequenceEqual(turned.Slots))
            return (preset, null);

        // This runs before the paper is chosen so that the extents tested by LieWithin are finite,
        // non-negative numbers.
        if (CheckSlots(slots) is { } slotProblem)
            return (preset, slotProblem);

        // The turned paper is chosen only when the slots fit it and not the preset. Slots that fit
        // both, or neither, stay on the preset's paper, and the next check reports the neither
        // case.
        var paper = !LieWithin(slots, preset) && LieWithin(slots, turned) ? turned : preset;
        if (CheckSlotsOnCanvas(slots, paper.Width, paper.Height) is { } offPaper)
            return (preset, offPaper);

        // On success the paper keeps its size and caption band, and only its slots are replaced.
        return (paper with { Slots = slots }, null);
    }

    /// <summary>Why a custom layout template can't be printed, or null when it can.</summary>
    internal static string? CheckTemplate(LayoutTemplate? template)
    {
        // Checks run in order and only the first problem is reported.
        if (template is null)
            return "the custom layout has no template";

        if (CheckVersion(template.Version) is { } versionProblem)
            return versionProblem;

        if (string.IsNullOrWhiteSpace(template.ImagePath))
            return "the template image is missing";

        return CheckSlots(template.Slots);
    }

    /// <summary>Why a template image can't serve as a paper, or null when it can.</summary>
    /// <remarks>
    /// Only the upright 2x6 strip and the 4x6 card in either orientation,
    /// at 300 dpi.
    /// </remarks>
    internal static string? CheckTemplateSize(int width, int height)
    {
        // Only the card has a landscape form; a 1800x600 strip is rejected.
        var landscape = width == CardLongSide && height == CardShortSide;
        var portrait = width == StripWidth && height == StripHeight
            || width == CardShortSide && height == CardLongSide;
        if (landscape || portrait)
            return null;

        return FormattableString.Invariant(
            $"the template is {width}x{height} pixels, not a 2x6 or 4x6 at 300 dpi ({StripWidth}x{StripHeight}, {CardShortSide}x{CardLongSide} or {CardLongSide}x{CardShortSide})");
    }

    /// <summary>
    /// Why a paper's slots don't all lie on it, or null when they do.
    /// </summary>
    internal static string? CheckSlotsOnCanvas(IReadOnlyList<LayoutSlot> slots, int width, int height)
    {
        // Slot numbers in messages count from 1 to match what the operator sees.
        for (var i = 0; i < slots.Count; i++)
        {
            var slot = slots[i];
            // An origin past the paper's edge puts the slot off the paper;
            // a slot bigger than the paper runs off it wherever it's placed;
            // a slot whose far edge (origin plus size) passes the paper's edge runs off it.
            if (slot.X >= width || slot.Y >= height)
                return FormattableString.Invariant($"slot {i + 1} lies outside the {width}x{height} template");
            if (slot.W > width || slot.H > height)
                return FormattableString.Invariant($"slot {i + 1} is larger than the {width}x{height} template");
            if (slot.X + slot.W > width || slot.Y + slot.H > height)
                return FormattableString.Invariant($"slot {i + 1} runs past the edge of the {width}x{height} template");
        }
        return null;
    }

    private static string? CheckVersion(int version)
    {
        // The only versions accepted run from 1 to TemplateVersion.
        if (version > TemplateVersion)
            return FormattableString.Invariant($"template version {version} is newer than this booth's ({TemplateVersion})");
        if (version < 1)
            return FormattableString.Invariant($"template version {version} is not a version");
        return null;
    }

    private static string? CheckSlots(IReadOnlyList<LayoutSlot>? slots)
    {
        // A null list and an empty list give the same message.
        if (slots is not { Count: > 0 })
            return "the template has no photo slots";
        if (slots.Count > MaxSlots)
            return FormattableString.Invariant($"the template has {slots.Count} slots, more than {MaxSlots}");
        for (var i = 0; i < slots.Count; i++)
            if (CheckSlot(slots[i], i + 1) is { } problem)
                return problem;
        return null;
    }

    /// <summary>
    /// The test is on the far edges (origin plus size), not only on the origin. For example, a slot
    /// at X 1000 with W 300 does not fit within a width of 1200, because 1000+300=1300.
    /// </summary>
    private static bool LieWithin(IReadOnlyList<LayoutSlot> slots, PrintLayout paper)
        => slots.All(s => s.X + s.W <= paper.Width && s.Y + s.H <= paper.Height);

    private static string? CheckSlot(LayoutSlot? slot, int number)
    {
        if (slot is null)
            return FormattableString.Invariant($"slot {number} is empty");
        // NaN or infinity would pass every later comparison unnoticed, so it is rejected first.
        if (!double.IsFinite(slot.X) || !double.IsFinite(slot.Y)
            || !double.IsFinite(slot.W) || !double.IsFinite(slot.H)
            || !double.IsFinite(slot.Rotation))
            return FormattableString.Invariant($"slot {number} has a value that isn't a number");
        if (slot.X < 0 || slot.Y < 0)
            return FormattableString.Invariant($"slot {number} starts outside the template");
        if (slot.W < 1 || slot.H < 1)
            return FormattableString.Invariant($"slot {number} is smaller than a pixel");
        // Shot numbers run from 1 to MaxShot, counting from 1 rather than 0.
        if (slot.Shot is < 1 or > MaxShot)
            return FormattableString.Invariant($"slot {number} names shot {slot.Shot}; shots count from 1 to {MaxShot}");
        // Either direction is allowed up to a full turn, so both -360 and 360 pass.
        if (Math.Abs(slot.Rotation) > MaxRotation)
            return FormattableString.Invariant($"slot {number} is turned {slot.Rotation} degrees, more than {MaxRotation}");
        return null;
    }

    /// <summary>
    /// Built-in slots are never rotated.
    /// </summary>
    private static LayoutSlot Slot(int x, int y, int w, int h, int shot)
        => new(x, y, w, h, 0, shot);
}
