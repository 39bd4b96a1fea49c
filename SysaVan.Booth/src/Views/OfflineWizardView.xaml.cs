/*
 * Lets Escape close the offline wizard's event picker. The view hooks PreviewKeyDown on its host
 * window while loaded and unhooks it on unload. This means key presses anywhere in the window
 * reach it, and the same window instance is later unsubscribed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SysaVan.Booth.ViewModels;

namespace SysaVan.Booth.Views;

public partial class OfflineWizardView : UserControl
{
    private Window? _hostWindow;

    public OfflineWizardView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _hostWindow = Window.GetWindow(this);
        if (_hostWindow is not null)
        {
            // PreviewKeyDown tunnels down from the window, so this handler sees Escape before the
            // focused control does.
            _hostWindow.PreviewKeyDown += OnHostWindowPreviewKeyDown;
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_hostWindow is not null)
        {
            _hostWindow.PreviewKeyDown -= OnHostWindowPreviewKeyDown;
            _hostWindow = null;
        }
    }

    private void OnHostWindowPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        // If the event picker is open, Escape only closes it.
        if (DataContext is OfflineWizardViewModel vm && vm.IsPickerOpen)
        {
            vm.IsPickerOpen = false;
            // Marking the key handled stops it from going further; when the picker is closed,
            // Escape passes through untouched.
            e.Handled = true;
        }
    }
}
