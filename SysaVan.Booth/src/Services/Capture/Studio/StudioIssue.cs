/*
 * Issue codes and a result collector used to report problems found in a design. Each StudioIssue
 * pairs a code with a path to the faulty part. A StudioCheckResult gathers issues into separate
 * error and warning lists. Merge folds one part's result into a parent's result and qualifies each
 * path with the part's name. Passed depends on errors alone, and PassesWithFades is also true when
 * there are no errors, because TrueForAll holds on an empty list.
 */
namespace SysaVan.Booth.Services.Capture.Studio;

public static class StudioIssueCodes
{
    public const string InvalidValue = "invalid_value";
    public const string UnknownVersion = "unknown_version";
    public const string UnknownStepKind = "unknown_step_kind";
    public const string DuplicateStepId = "duplicate_step_id";
    public const string DuplicateStepKind = "duplicate_step_kind";
    public const string RequiredStepMissing = "required_step_missing";
    public const string StepOrder = "step_order";
    public const string UnknownOutcome = "unknown_outcome";
    public const string NextMissing = "next_missing";
    public const string NextUnknownStep = "next_unknown_step";
    public const string MustReturnToStart = "must_return_to_start";
    public const string FlowCycle = "flow_cycle";
    public const string StepUnreachable = "step_unreachable";
    public const string GifNeedsTwoPhotos = "gif_needs_two_photos";
    public const string ArtboardMismatch = "artboard_mismatch";
    public const string BackgroundNotAllowed = "background_not_allowed";
    public const string UnknownElementType = "unknown_element_type";
    public const string DuplicateElementId = "duplicate_element_id";
    public const string BoxOutside = "box_outside";
    public const string ElementNotAllowed = "element_not_allowed";
    public const string RotationNotAllowed = "rotation_not_allowed";
    public const string AnchorMissing = "anchor_missing";
    public const string UnknownFont = "unknown_font";
    public const string FontWeightUnavailable = "font_weight_unavailable";
    public const string UnknownFieldToken = "unknown_field_token";
    public const string OrientationMissing = "orientation_missing";
    public const string ScreenMissingPart = "screen_missing_part";
    public const string ActionNotAllowed = "action_not_allowed";
    public const string TouchAreaTooSmall = "touch_area_too_small";
    public const string TouchAreaOverlap = "touch_area_overlap";
    public const string QrTooSmall = "qr_too_small";
    public const string VideoBehindLiveView = "video_behind_live_view";
    public const string StaffSpotMissing = "staff_spot_missing";
    public const string PhotoWindowMissing = "photo_window_missing";
    public const string PhotoWindowShotsGap = "photo_window_shots_gap";
    public const string PhotoWindowShapesDiffer = "photo_window_shapes_differ";
    public const string WrongDesignKind = "wrong_design_kind";
    public const string ScreenMissing = "screen_missing";
    public const string PhotoCountMismatch = "photo_count_mismatch";
    public const string LookNotOffered = "look_not_offered";
    public const string UnknownPrint = "unknown_print";
    public const string LookPickerMissing = "look_picker_missing";
    public const string AiPickerMissing = "ai_picker_missing";
    public const string UnknownChoice = "unknown_choice";

    /// <summary>
    /// All repeats every constant above once, in declaration order, so a code added above must also
    /// be added here to appear in this list.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        InvalidValue, UnknownVersion, UnknownStepKind, DuplicateStepId, DuplicateStepKind,
        RequiredStepMissing, StepOrder, UnknownOutcome, NextMissing, NextUnknownStep,
        MustReturnToStart, FlowCycle, StepUnreachable, GifNeedsTwoPhotos, ArtboardMismatch,
        BackgroundNotAllowed, UnknownElementType, DuplicateElementId, BoxOutside, ElementNotAllowed,
        RotationNotAllowed, AnchorMissing, UnknownFont, FontWeightUnavailable, UnknownFieldToken,
        OrientationMissing, ScreenMissingPart, ActionNotAllowed, TouchAreaTooSmall, TouchAreaOverlap,
        QrTooSmall, VideoBehindLiveView, StaffSpotMissing, PhotoWindowMissing, PhotoWindowShotsGap,
        PhotoWindowShapesDiffer, WrongDesignKind, ScreenMissing, PhotoCountMismatch, LookNotOffered,
        UnknownPrint, LookPickerMissing, AiPickerMissing, UnknownChoice
    ];

    /// <summary>
    /// This is a subset of All. AddError and AddWarning accept any code, these two included, so the
    /// split is not enforced inside this class.
    /// </summary>
    public static readonly IReadOnlyList<string> WarningOnly = [PhotoWindowShapesDiffer, LookNotOffered];
}

/// <summary>
/// One problem, with the path of the part that has it.
/// </summary>
public sealed record StudioIssue(string Code, string Path);

/// <summary>
/// A verdict: errors stop a design passing; warnings are noted alongside.
/// </summary>
public sealed class StudioCheckResult
{
    /// <summary>
    /// Both lists keep issues in the order they were added, duplicates included; only ErrorCodes
    /// and WarningCodes collapse repeats.
    /// </summary>
    private readonly List<StudioIssue> _errors = new();
    private readonly List<StudioIssue> _warnings = new();

    public IReadOnlyList<StudioIssue> Errors => _errors;
    public IReadOnlyList<StudioIssue> Warnings => _warnings;
    /// <summary>
    /// Warnings never affect Passed, so a design with only warnings passes.
    /// </summary>
    public bool Passed => _errors.Count == 0;

    /// <summary>
    /// True when every error is an unknown choice.
    /// </summary>
    public bool PassesWithFades =>
        _errors.TrueForAll(issue => issue.Code == StudioIssueCodes.UnknownChoice);

    /// <summary>
    /// Each code appears once, sorted ordinally. For example, errors box_outside, anchor_missing
    /// and box_outside give anchor_missing then box_outside, so results with the same codes compare
    /// equal whatever order they were raised in.
    /// </summary>
    public IReadOnlyList<string> ErrorCodes => Codes(_errors);
    public IReadOnlyList<string> WarningCodes => Codes(_warnings);

    /// <summary>
    /// The path is stored exactly as given; Merge is the only place in this class that rewrites it.
    /// </summary>
    internal void AddError(string code, string path) => _errors.Add(new StudioIssue(code, path));

    internal void AddWarning(string code, string path) => _warnings.Add(new StudioIssue(code, path));

    /// <summary>Copy another part's findings into this one, their paths prefixed with the part's
    /// own name — the layout's issues show up as "layout.elements[3]", never a bare index.</summary>
    internal void Merge(StudioCheckResult from, string prefix)
    {
        // The source's issues are appended after any already here, with errors and warnings kept
        // in their own lists; the source result is only read.
        foreach (var issue in from._errors)
        {
            // The with expression makes a new record, so the issue held by the source result keeps
            // its original path.
            _errors.Add(issue with { Path = Prefixed(prefix, issue.Path) });
        }

        foreach (var issue in from._warnings)
        {
            _warnings.Add(issue with { Path = Prefixed(prefix, issue.Path) });
        }
    }

    /// <summary>
    /// An empty path means the issue sits on the part itself. Prefix "layout" with "" gives
    /// "layout", and with "elements[3]" gives "layout.elements[3]"; merging twice nests, giving
    /// "outer.layout.elements[3]".
    /// </summary>
    private static string Prefixed(string prefix, string path) =>
        path.Length == 0 ? prefix : prefix + "." + path;

    /// <summary>
    /// Distinct runs before Order, so the array has one entry per different code, and ordinal
    /// comparison makes the order independent of culture.
    /// </summary>
    private static string[] Codes(List<StudioIssue> issues) =>
        issues.Select(issue => issue.Code).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
}
