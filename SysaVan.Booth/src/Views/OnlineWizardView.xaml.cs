/*
 * Runs the online wizard's printer refresh command whenever the host window is activated while the
 * printing step is showing. The Activated subscription is made on Loaded and removed on Unloaded.
 * The window is kept in a field so that the same instance is unsubscribed.
 */
using SysaVan.Booth.ViewModels;

using System.Windows;
using System.Windows.Controls;

namespace SysaVan.Booth.Views;

public partial class OnlineWizardView : UserControl
{
    private Window? _hostWindow;

    public OnlineWizardView()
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
            _hostWindow.Activated += OnHostWindowActivated;
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_hostWindow is not null)
        {
            _hostWindow.Activated -= OnHostWindowActivated;
            _hostWindow = null;
        }
    }

    private void OnHostWindowActivated(object? sender, EventArgs e)
    {
        // Activation during any other step does nothing.
        if (DataContext is OnlineWizardViewModel { IsPrintingStep: true } vm)
        {
            vm.RefreshPrintersCommand.Execute(null);
        }
    }
}
