namespace SysaVan.Booth.Services.Capture.Studio;

/// <summary>Checks on the AI values a studio session carries.</summary>
public static class StudioSessionAiValues
{
    /// <summary>An AI style (effect) id is any non-blank string.</summary>
    public static bool IsStyleId(string? value) => !string.IsNullOrWhiteSpace(value);
}
