namespace SysaVan.Booth.Services.Capture.Studio;

/// <summary>The flow's step kinds and the outcomes each one routes on.</summary>
public static class StudioStepKinds
{
    public static readonly IReadOnlyList<string> All =
        ["start", "disclaimer", "look_picker", "ai_picker", "get_ready", "take_photos", "review", "share", "thank_you"];

    /// <summary>The version 1 picker steps, which version 2 turns into choose screens.</summary>
    public static readonly IReadOnlyList<string> Pickers = ["look_picker", "ai_picker"];

    /// <summary>Every step leaves by default; taking photos also leaves when the camera is lost.</summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> Outcomes =
        All.ToDictionary(kind => kind,
            kind => (IReadOnlyList<string>)(kind == "take_photos" ? ["default", "camera_lost"] : ["default"]),
            StringComparer.Ordinal);
}
