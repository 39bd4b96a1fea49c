using System.Drawing;

namespace SysaVan.Booth.Services.Print;

/// <summary>
/// Where one page's art goes (PrintPageRenderer.Plan): the destination, a second one for a
/// two-up strip, the mirror margin, and the clips that keep bleeds off the centre cut.
/// </summary>
public sealed record PrintPagePlan(
    bool Rotate,
    RectangleF DestRect,
    RectangleF? SecondDestRect = null,
    Size MarginMove = default,
    RectangleF? Clip = null,
    RectangleF? SecondClip = null);

public enum DriverSettingsCaptureOutcome
{
    Saved,
    Unchanged,
    Failed,
}
