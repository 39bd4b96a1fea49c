using H.NotifyIcon;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.ViewModels;
using SysaVan.Booth.Views;
using System.Windows;
using System.Windows.Threading;

namespace SysaVan.Booth.Services;

/// <summary>
/// <para>
/// The system tray icon, lifetime-managed by the host instead of tied to the main window.
/// </para>
/// <para>
/// Fully self-contained: this hosted service resolves the tray icon's view model straight from
/// the DI container and keeps the WPF <see cref="TaskbarIcon"/> alive for the whole session,
/// and the shared <see cref="TaskbarIconRegistry"/> lets other UI flows reach the icon.
/// No other component needs to construct the tray UI.
/// </para>
/// <para>
/// Lifetime rules:
/// </para>
/// <list type="bullet">
///   <item>Kept alive for the whole session, with or without an open window.</item>
///   <item>Removed when the host stops.</item>
/// </list>
/// <para>
/// The icon must be created on the UI thread (the WPF dispatcher), so this service marshals
/// onto it even though hosted services start on a thread-pool thread.
/// </para>
/// </summary>
public sealed class TrayIconHostedService : IHostedService
{
    private readonly IServiceProvider _services;
    private readonly TaskbarIconRegistry _registry;
    private readonly ILogger<TrayIconHostedService> _log;

    private TrayIconHostWindow? _window;

    public TrayIconHostedService(
        IServiceProvider services,
        TaskbarIconRegistry registry,
        ILogger<TrayIconHostedService> log)
    {
        _services = services;
        _registry = registry;
        _log = log;
    }

    // The icon is created when the host starts — not when the main window appears — so the
    // app stays reachable from the tray while it is running headless.
    public Task StartAsync(CancellationToken cancellationToken)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            // No WPF application means no UI thread to host the tray icon on.
            _log.LogWarning("Tray hosted service started without an active WPF Application; skipping tray icon creation");
            return Task.CompletedTask;
        }

        return RunOnDispatcherAsync(dispatcher, CreateTrayIcon);
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || _window is null)
        {
            // Clearing the registry even when there is no window or dispatcher keeps other flows
            // from reaching an icon that is going away.
            _registry.Current = null;
            return Task.CompletedTask;
        }

        return RunOnDispatcherAsync(dispatcher, TearDownTrayIcon);
    }

    // Runs action on the UI thread, inline if already there.
    private static Task RunOnDispatcherAsync(Dispatcher dispatcher, System.Action action)
    {
        // Calling inline avoids queuing onto a dispatcher the caller already owns, where waiting
        // on the queued work from the UI thread could deadlock.
        if (dispatcher.CheckAccess())
        {
            action();
            return Task.CompletedTask;
        }
        return dispatcher.InvokeAsync(action).Task;
    }

    private void CreateTrayIcon()
    {
        try
        {
            // The cast and null-forgiving operator assume TrayIconViewModel is registered; if it
            // is not, the resulting exception lands in the catch below and the booth runs without
            // a tray icon.
            var viewModel = (TrayIconViewModel)_services.GetService(typeof(TrayIconViewModel))!;

            // The window is kept in a field because StopAsync skips teardown when it is null, so a
            // failed creation leaves nothing to dispose.
            _window = new TrayIconHostWindow { DataContext = viewModel };
            _window.Show(); // hosts the <tb:TaskbarIcon>; stays hidden off-screen

            // Published only after Show succeeds, so other UI flows never see an icon whose host
            // window failed to open.
            _registry.Current = _window.TaskbarIcon;
            _log.LogInformation("System tray icon registered");
        }
        catch (Exception ex)
        {
            // A broken tray icon must not take the kiosk down with it.
            _log.LogError(ex, "Failed to register the system tray icon");
        }
    }

    private void TearDownTrayIcon()
    {
        try
        {
            // The registry is cleared before disposal so nothing picks up an icon mid-teardown.
            _registry.Current = null;
            _window!.TaskbarIcon.Dispose();
            // AllowClose comes before Close; the host window is expected to refuse ordinary close
            // requests otherwise.
            _window.AllowClose();
            _window.Close();
            _window = null;
            _log.LogInformation("System tray icon torn down");
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Error tearing down the system tray icon");
        }
    }
}
