/*
 * Ties the settings view's lifetime to its SettingsViewModel and host window. On Loaded it
 * remembers the view model, listens for tab changes and starts printing or camera work for the
 * open tab. On Unloaded it undoes this on that same remembered view model, whatever DataContext
 * holds by then. While loaded, each activation of the host window refreshes the printing tab, and
 * each ActiveTab change scrolls the content back to the top.
 */
using SysaVan.Booth.ViewModels;
using SysaVan.Booth.ViewModels.Capture;

using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace SysaVan.Booth.Views;

public partial class SettingsView : UserControl
{
    private Window? _hostWindow;
    /// <summary>
    /// The view model subscribed in OnLoaded, so OnUnloaded detaches from that one and not from the
    /// current DataContext.
    /// </summary>
    private SettingsViewModel? _loadedWith;

    public SettingsView()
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

        if (DataContext is SettingsViewModel vm)
        {
            _loadedWith = vm;
            vm.PropertyChanged += OnViewModelPropertyChanged;
            if (vm.IsPrintingTab)
            {
                vm.PrinterConfigEditor.FollowEventTypeAsync();
                vm.EventAutoPrint.RefreshAsync();
            }
            // This runs before the IsCameraTab check, so the camera is only entered if the camera
            // tab is still active afterwards.
            vm.LeaveCameraTabIfHidden();
            if (vm.IsCameraTab)
            {
                vm.Camera?.EnterAsync();
            }
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_hostWindow is not null)
        {
            _hostWindow.Activated -= OnHostWindowActivated;
            _hostWindow = null;
        }

        if (_loadedWith is { } vm)
        {
            // Cleared first, so a repeated Unloaded finds nothing left to undo.
            _loadedWith = null;
            vm.PropertyChanged -= OnViewModelPropertyChanged;
            vm.CameraCheck?.HostClosedAsync(CameraCheckHost.Settings);
            vm.Camera?.LeaveAsync();
        }
    }
    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SettingsViewModel.ActiveTab))
        {
            ContentScroll.ScrollToTop();
        }
    }

    // Printers may have changed while the window was in the background:
    // refresh the Printing tab when the window is activated again.
    private void OnHostWindowActivated(object? sender, EventArgs e)
    {
        if (DataContext is SettingsViewModel { IsPrintingTab: true } vm)
        {
            vm.PrinterConfigEditor.Refresh();
            vm.EventAutoPrint.RefreshAsync();
        }
    }
}
