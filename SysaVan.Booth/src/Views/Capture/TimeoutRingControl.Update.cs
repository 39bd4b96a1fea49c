using System.Windows.Media;

namespace SysaVan.Booth.Views.Capture;

internal sealed partial class TimeoutRingControl
{
    /// <summary>
    /// The share's end moved: draw again now, and follow the frame clock while that end is still
    /// ahead (the ring shows only over its last ten seconds, so it has to be watched until then).
    /// </summary>
    private void Update()
    {
        _shown = Face;
        InvalidateVisual();
        Animate(_smart.Shooting.Share.EndsAt is { } endsAt && endsAt > _smart.Clock.GetUtcNow());
    }
}
