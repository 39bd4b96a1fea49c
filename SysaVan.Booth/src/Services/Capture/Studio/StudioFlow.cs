using System;
using System.Collections.Generic;

namespace SysaVan.Booth.Services.Capture.Studio;

/// <summary>
/// Flow document as the booth's render pipeline walks it: a version and its
/// steps. Each step carries an id, a kind, settings keyed to the kind, and a
/// map of next steps.
/// </summary>
public sealed record StudioFlow(
    int Version,
    IReadOnlyList<StudioFlowStep> Steps
);

/// <summary>
/// Kind selects which StudioStepSettings subtype Settings holds, such as "choose" with
/// StudioChooseStepSettings. Next maps to other step ids.
/// </summary>
public sealed record StudioFlowStep(
    string Id,
    string Kind,
    StudioStepSettings Settings,
    IReadOnlyDictionary<string, string> Next
)
{
    /// <summary>An empty next map for steps that link nowhere on their own.</summary>
    private static readonly IReadOnlyDictionary<string, string> _noArrows =
        new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>The ai_choice step with its default settings.</summary>
    public static StudioFlowStep AiChoice { get; } = new(
        "ai_choice",
        "ai_choice",
        new StudioAiChoiceSettings(),
        _noArrows);

    /// <summary>Lifts a choose screen into its flow step. The step carries no
    /// next steps of its own.</summary>
    public static StudioFlowStep ForChooseScreen(StudioChooseScreen screen)
    {
        // This check must run before the constructor, because StudioChooseStepSettings reads
        // screen.Sound in its base call and would fail with a NullReferenceException instead.
        ArgumentNullException.ThrowIfNull(screen);
        return new StudioFlowStep(screen.Id, "choose", new StudioChooseStepSettings(screen), _noArrows);
    }
}

/// <summary>Step settings shared by every flow step kind.</summary>
public abstract record StudioStepSettings
{
    protected StudioStepSettings(bool sound)
    {
        Sound = sound;
    }

    /// <summary>
    /// This is init-only, so a `with` expression can override the kind's default set by the
    /// constructor.
    /// </summary>
    public bool Sound { get; init; }

    /// <summary>Asset holding the step's own sound.</summary>
    public string SoundAssetId { get; init; }
}

/// <summary>
/// Start is the only kind whose sound defaults to off; every other kind passes true.
/// </summary>
public sealed record StudioStartSettings() : StudioStepSettings(false)
{
    /// <summary>Seconds without interaction before the step idles.</summary>
    public int IdleSeconds { get; init; } = 60;
}

public sealed record StudioDisclaimerSettings() : StudioStepSettings(true);

public sealed record StudioLookPickerSettings() : StudioStepSettings(true)
{
    public int TimeoutSeconds { get; init; } = 45;
}

public sealed record StudioAiPickerSettings() : StudioStepSettings(true)
{
    public int TimeoutSeconds { get; init; } = 45;
}

/// <summary>A choose step's settings - the screen travels with the step.
/// Sound and SoundAssetId are taken from the screen.</summary>
public sealed record StudioChooseStepSettings : StudioStepSettings
{
    public StudioChooseStepSettings(StudioChooseScreen screen) : base(screen.Sound)
    {
        Screen = screen;
        // SoundAssetId is assigned after the base constructor has run, so a screen's asset
        // replaces the null default.
        SoundAssetId = screen.SoundAssetId;
    }

    public StudioChooseScreen Screen { get; }

    /// <summary>
    /// The timeout is read from the screen on every access, so it always follows the screen and
    /// cannot be set on the step itself.
    /// </summary>
    public int TimeoutSeconds => Screen.TimeoutSeconds;
}

/// <summary>ai_choice settings.</summary>
public sealed record StudioAiChoiceSettings() : StudioStepSettings(true)
{
    public int TimeoutSeconds { get; init; } = 45;
}
