using System.Windows;
using SysaVan.Booth.ViewModels.Capture;

namespace SysaVan.Booth.Views.Capture;

/// <summary>
/// The countdown box: a <see cref="CountdownControl"/> while the screen has smart state, otherwise an
/// empty element that lets taps through.
/// </summary>
public sealed class CountdownBox : IStudioSmartBox
{
    public FrameworkElement Create(StudioSmartBoxContext context)
    {
        GuestSmartState? smart = context.Smart;
        if (smart == null)
        {
            // Not hit-testable, so taps fall through to whatever lies beneath.
            return new FrameworkElement { IsHitTestVisible = false };
        }
        return new CountdownControl(context, smart);
    }
}
