using System.Windows;
using System.Windows.Interop;
using SysaVan.Booth.ViewModels.Capture;

namespace SysaVan.Booth.Views.Capture;

/// <summary>
/// Puts the kiosk window up on the guest's display, borderless and over everything, with a view
/// model of its own, and takes it down again. Runs its window on the app's UI thread.
/// </summary>
public sealed class GuestWindowHost : IGuestWindowHost
{
    private readonly Func<GuestScreenViewModel> _viewModels;
    private readonly GuestDisplays _displays;
    private readonly EdgeSwipes _edgeSwipes;
    private GuestWindow? _window;

    public GuestWindowHost(Func<GuestScreenViewModel> viewModels, GuestDisplays displays, EdgeSwipes edgeSwipes)
    {
        _viewModels = viewModels;
        _displays = displays;
        _edgeSwipes = edgeSwipes;
    }

    public bool IsShown => _window is not null;

    public Task ShowAsync() => OnUi(() =>
    {
        if (_window is not null) return;
        var window = new GuestWindow { DataContext = _viewModels() };
        window.SourceInitialized += (_, _) => _edgeSwipes.Disable(new WindowInteropHelper(window).Handle);
        if (_displays.Monitor() is { } monitor)
        {
            // Placed on the guest's screen first (bounds in pixels, the window in DIPs), then filled.
            var scale = monitor.Display.ScalePercent / 100.0;
            window.Left = monitor.Left / scale;
            window.Top = monitor.Top / scale;
            window.Width = monitor.Width / scale;
            window.Height = monitor.Height / scale;
        }
        _window = window;
        window.Show();
        window.WindowState = WindowState.Maximized;
    });

    public Task CloseAsync() => OnUi(() =>
    {
        if (_window is not { } window) return;
        _window = null;
        StudioScreenView.ReleaseBackgrounds(window);
        window.Close();
        (window.DataContext as IDisposable)?.Dispose();
    });

    private static Task OnUi(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher ?? System.Windows.Threading.Dispatcher.CurrentDispatcher;
        if (dispatcher.CheckAccess())
        {
            action();
            return Task.CompletedTask;
        }
        return dispatcher.InvokeAsync(action).Task;
    }
}
