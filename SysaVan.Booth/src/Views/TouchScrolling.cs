using System.Windows;
using System.Windows.Input;

namespace SysaVan.Booth.Views;

/// <summary>
/// When a touch pan runs past the end of a scrolling control, WPF raises boundary feedback
/// (<c>ManipulationBoundaryFeedback</c>), and by default the whole window shifts with the finger.
/// A class handler on <see cref="Window"/> marks that feedback handled, so every window of the
/// application keeps its place. Registered once, at startup.
/// </summary>
public static class TouchScrolling
{
    private static int _windowsKeptStill;

    /// <summary>The application's windows keep their place while something pans them. Call once at startup; later calls do nothing.</summary>
    public static void KeepWindowsStill()
    {
        // Exchange lets only the first caller register, even when two calls race. A second
        // registration would add a second class handler.
        if (Interlocked.Exchange(ref _windowsKeptStill, 1) == 1)
        {
            return;
        }

        // A class handler on Window covers every window type derived from it, including windows
        // created later.
        EventManager.RegisterClassHandler(
            typeof(Window),
            UIElement.ManipulationBoundaryFeedbackEvent,
            new EventHandler<ManipulationBoundaryFeedbackEventArgs>(OnPanPastTheEnd));
    }

    private static void OnPanPastTheEnd(object sender, ManipulationBoundaryFeedbackEventArgs e)
    {
        e.Handled = true; // the window stays where it is when a pan runs past the end
    }
}
