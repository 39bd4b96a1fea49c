namespace SysaVan.Booth.Services.Capture.Studio;

/// <summary>
/// A named artboard template. Width × Height are the artboard's pixel size at native
/// resolution. The orientation is not stored; it follows from the dimensions.
/// </summary>
public sealed record StudioArtboard(
    string Name,
    int Width,
    int Height,
    StudioArtboardUse Use);

/// <summary>
/// What an authored artboard is for. Orientation is deliberately not here - it is
/// inferred from the dimensions (width &gt; height = landscape), so it can never
/// disagree with them. Screen sizes live in <c>screen_*</c>.
/// </summary>
public enum StudioArtboardUse
{
    /// <summary>On-screen rendering. No print route.</summary>
    Screen = 0,

    /// <summary>Print-only: lab sizes and 2x6 photo-booth strips.</summary>
    Print = 1,

    /// <summary>A transparent printed overlay (1.5:1).</summary>
    Overlay = 2
}
