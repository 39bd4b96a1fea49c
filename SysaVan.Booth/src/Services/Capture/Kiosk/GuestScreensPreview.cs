using SysaVan.Booth.Services.Capture.Studio;

namespace SysaVan.Booth.Services.Capture.Kiosk;

/// <summary>A request to preview the guest screens: the preset whose screens are shown, the page being shown, the samples shown on them, and whether the preview closes after.</summary>
public sealed record GuestScreensPreview(int Id, StudioPreset Preset, int Page, GuestPreviewSamples Samples, bool ClosesAfter)
{
    /// <summary>The pages the preview moves through, in order: the preset's flow, with one page per choice screen after the start step.</summary>
    public IReadOnlyList<StudioFlowStep> Steps { get; } = StepsOf(Preset);

    /// <summary>The step being shown.</summary>
    public StudioFlowStep Step => Steps[Page];

    /// <summary>Whether the preview is at the end of the flow — closes instead of turning the page.</summary>
    public bool IsLast => Page >= Steps.Count - 1;

    /// <summary>The preset's own flow, or — where it has choice screens — the flow with a page for each inserted after the start step.</summary>
    private static IReadOnlyList<StudioFlowStep> StepsOf(StudioPreset preset)
    {
        // With no choice screens the preset's own list is returned as it stands, so no copy is
        // made.
        if (preset.Screens.Choose.Count == 0)
        {
            return preset.Flow.Steps;
        }

        // A copy, so inserting pages never changes the preset's flow.
        List<StudioFlowStep> steps = preset.Flow.Steps.ToList();
        // Where no step is "start", FindIndex gives -1 and the choice pages go in at the front.
        int start = steps.FindIndex(step => step.Kind == "start");

        // Choice pages keep the order of Screens.Choose; with two of them after a start at index
        // 0, they become pages 1 and 2.
        steps.InsertRange(start + 1, preset.Screens.Choose.Select(StudioFlowStep.ForChooseScreen));

        return steps;
    }
}
