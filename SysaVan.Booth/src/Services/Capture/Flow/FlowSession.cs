/*
 * Immutable record holding one capture session's settings, step entries and choice data, plus
 * event args that pass an ended session, or null, to listeners. Its properties are set only at
 * construction or through with-expressions, so any change produces a new record.
 */
using SysaVan.Booth.Services.Capture.Studio;

namespace SysaVan.Booth.Services.Capture.Flow;

public sealed record FlowSession(
    string Id,
    DateTimeOffset StartedAt,
    CaptureStudioSnapshot Studio,
    string Mode,
    string Look,
    int Photos,
    IReadOnlyList<int> ShotsToTake,
    int? RetakesLeft,
    IReadOnlyList<CaptureStepEntry> Steps,
    DateTimeOffset? EndedAt = null,
    string? AiStyle = null)
{
    public StudioChoiceSets? Choices { get; init; }
    public IReadOnlyList<CaptureChoiceTap> Taps { get; init; } = [];
    public CaptureChoiceOffer? Offer { get; init; }

    /// <summary>
    /// Null whenever Choices is unset; otherwise it mirrors Choices.Print.
    /// </summary>
    public string? PrintId => Choices?.Print;

    public string? AiVideo { get; init; }
    public AiConsentAnswer AiChoice { get; init; }
    public AiConsentRecord? AiConsent { get; init; }

    /// <summary>
    /// Becomes true once Photos is at least 1; zero or a negative count leaves it false.
    /// </summary>
    public bool ValuesFixed => Photos > 0;
}

public sealed record CaptureChoiceTap(StudioScreenKey Screen, string Element, string? Item = null);

public sealed class FlowChangedEventArgs(FlowSession? ended) : EventArgs
{
    public FlowSession? Ended { get; } = ended;
}
