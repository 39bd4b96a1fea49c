using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SysaVan.Booth.ViewModels;

namespace SysaVan.Booth.Views;

/// <summary>
/// Host shell's "Home" content. Starts the pending-queue poll and the list
/// refresh while the page is visible and stops them on unload. The
/// Escape-to-close handler for the past-photos viewer lives here too.
/// </summary>
public partial class HomeView : UserControl
{
    private Window? _hostWindow;
    /// <summary>
    /// Kept so Unloaded stops polling on the same view model that was started, even if the
    /// DataContext has changed since.
    /// </summary>
    private HomeViewModel? _loadedWith;

    public HomeView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _loadedWith = DataContext as HomeViewModel;
        // Polling and refresh run only while the page is loaded.
        _loadedWith?.PendingQueue.StartPolling();
        _loadedWith?.StartListRefresh();

        _hostWindow = Window.GetWindow(this);
        if (_hostWindow is not null)
        {
            _hostWindow.PreviewKeyDown += OnHostWindowPreviewKeyDown;
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _loadedWith?.PendingQueue.StopPolling();
        _loadedWith?.StopListRefresh();
        _loadedWith = null;

        if (_hostWindow is not null)
        {
            _hostWindow.PreviewKeyDown -= OnHostWindowPreviewKeyDown;
            _hostWindow = null;
        }
    }

    /// <summary>
    /// Escape closes the past-photos viewer if it is open, otherwise the pending
    /// queue if that is open. Handled at the window level so focus can be
    /// anywhere on the page.
    /// </summary>
    private void OnHostWindowPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // The viewer is checked first because it sits over the pending queue, so one press closes
        // one layer.
        if (e.Key == Key.Escape && DataContext is HomeViewModel { PastPhotos.Viewer.IsOpen: true } vm)
        {
            vm.PastPhotos.Viewer.CloseCommand.Execute(null);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape && DataContext is HomeViewModel { PendingQueue.IsOpen: true } home)
        {
            home.PendingQueue.CloseCommand.Execute(null);
            e.Handled = true;
        }
    }
}
