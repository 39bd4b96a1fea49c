namespace SysaVan.Booth.Services.Capture.Studio;

/// <summary>The choices a choose button may set, and how many items an options list holds.</summary>
public static class StudioChoices
{
    public static readonly IReadOnlyList<string> All = ["print", "look", "ai", "mode", "video"];

    public static readonly (int Min, int Max) Items = (2, 4);
}
