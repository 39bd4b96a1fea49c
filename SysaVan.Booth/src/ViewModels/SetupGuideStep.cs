namespace SysaVan.Booth.ViewModels;

/// <summary>The first-run guide's steps.</summary>
public enum SetupGuideStep
{
    Welcome,
    Pair,
    Pin,
    Ready,
}
