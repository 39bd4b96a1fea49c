using System.ComponentModel;
using System.Windows;
using H.NotifyIcon;

namespace SysaVan.Booth.Views;

/// <summary>
/// A long-lived, invisible <see cref="Window"/> that exists only to host the tray icon
/// (<see cref="TaskbarIcon"/>). While the application shuts down explicitly, closing the window is
/// refused until <see cref="AllowClose"/> has been called.
/// </summary>
public partial class TrayIconHostWindow : Window
{
    private bool _allowClose;

    public TrayIconHostWindow()
    {
        InitializeComponent();
    }

    public H.NotifyIcon.TaskbarIcon TaskbarIcon => TrayIcon;

    protected override void OnClosing(CancelEventArgs e)
    {
        // Under explicit shutdown, the window refuses to close (for example on Alt+F4) because the
        // tray icon lives in it. Under any other shutdown mode, or with no current Application, it
        // closes normally.
        if (System.Windows.Application.Current is { ShutdownMode: ShutdownMode.OnExplicitShutdown }
            && !_allowClose)
        {
            e.Cancel = true;
            return;
        }

        base.OnClosing(e);
    }

    /// <summary>
    /// Call this before Close during shutdown. It is never reset, so once set, any later close goes
    /// through.
    /// </summary>
    internal void AllowClose() => _allowClose = true;
}
