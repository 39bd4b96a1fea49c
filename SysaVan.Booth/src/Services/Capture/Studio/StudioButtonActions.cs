namespace SysaVan.Booth.Services.Capture.Studio;

/// <summary>Version 1 button actions.</summary>
public static class StudioButtonActions
{
    private const string LookPrefix = "look_";

    private static readonly IReadOnlyList<string> Looks = ["color", "bw", "sepia", "vivid", "glam", "bw_glam"];

    /// <summary>The look a <c>look_&lt;look&gt;</c> action sets; null for any other action.</summary>
    public static string? ChosenLook(string? action) =>
        action is not null && action.StartsWith(LookPrefix, StringComparison.Ordinal)
        && Looks.Contains(action[LookPrefix.Length..], StringComparer.Ordinal)
            ? action[LookPrefix.Length..]
            : null;
}
