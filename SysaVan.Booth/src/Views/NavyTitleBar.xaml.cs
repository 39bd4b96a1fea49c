/*
 * Custom title bar that shows the app version, gives the update tag its notice, and sends
 * minimize, maximize/restore and close clicks to the host window through SystemCommands. The
 * maximize button's glyph follows the host's WindowState through a StateChanged subscription made
 * once the control has loaded.
 */
using System.Windows;
using System.Windows.Controls;
using SysaVan.Booth.Services.Updates;

namespace SysaVan.Booth.Views;

public partial class NavyTitleBar : UserControl
{
    public NavyTitleBar()
    {
        InitializeComponent();

        VersionText.Text = FormatVersion(AppVersion.Current);

        // The host window can only be found once the control is in the visual tree, so glyph setup
        // and the StateChanged subscription wait for Loaded.
        Loaded += (_, _) => UpdateMaximizeGlyph();
    }

    internal static string FormatVersion(string informationalVersion)
    {
        // Everything from the first '+' on is dropped, so "core+meta" becomes "vcore"; a string
        // with no '+' is kept whole.
        var plus = informationalVersion.IndexOf('+', StringComparison.Ordinal);
        var core = plus >= 0 ? informationalVersion.Substring(0, plus) : informationalVersion;
        return $"v{core}";
    }

    public void AttachUpdates(UpdateNotice notice)
    {
        // Only the update tag gets the notice as its data context; the rest of the bar keeps its
        // own.
        UpdateTag.DataContext = notice;
    }

    // The window the title bar lives in, or null when it is not hosted in one.
    private Window? Host => Window.GetWindow(this);

    private void OnMinimizeClick(object sender, RoutedEventArgs e)
    {
        if (Host is { } window)
        {
            SystemCommands.MinimizeWindow(window);
        }
    }

    private void OnMaximizeRestoreClick(object sender, RoutedEventArgs e)
    {
        if (Host is not { } window)
        {
            return;
        }

        if (window.WindowState == WindowState.Maximized)
        {
            SystemCommands.RestoreWindow(window);
        }
        else
        {
            SystemCommands.MaximizeWindow(window);
        }

        // Updates the glyph right away instead of waiting for StateChanged.
        UpdateMaximizeGlyph();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        if (Host is { } window)
        {
            SystemCommands.CloseWindow(window);
        }
    }

    // Segoe MDL2: "restore" while maximized, "maximize" otherwise.
    private void UpdateMaximizeGlyph()
    {
        if (Host is null)
        {
            return;
        }

        MaximizeButton.Content = Host.WindowState == WindowState.Maximized ? "\uE923" : "\uE922";
        // Removing before adding keeps exactly one subscription, even though this method runs on
        // every Loaded and every state change.
        Host.StateChanged -= OnHostStateChanged;
        Host.StateChanged += OnHostStateChanged;
    }

    private void OnHostStateChanged(object? sender, EventArgs e) => UpdateMaximizeGlyph();
}
