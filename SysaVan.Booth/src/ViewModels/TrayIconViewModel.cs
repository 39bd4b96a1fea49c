/*
 * Drives the tray icon: a tooltip naming the device and four menu commands. The tooltip is built
 * once from the token store during construction. After that, it is rebuilt whenever the
 * notification bus raises DeviceMetadataChanged. Each rebuild is routed through a UI-thread
 * invoker, because the event may arrive on another thread. Every command wraps its call in a
 * try/catch that logs the failure. Quit also falls back to shutting down the application directly.
 */
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services;

namespace SysaVan.Booth.ViewModels;

/// <summary>
/// ViewModel for the system-tray icon: its tooltip and menu commands.
/// </summary>
public sealed partial class TrayIconViewModel : ObservableObject
{
    private readonly MainWindowViewModel _shell;
    private readonly IFolderLauncher _folderLauncher;
    private readonly IAppPaths _paths;
    private readonly ITokenStore _tokenStore;
    private readonly ILogger<TrayIconViewModel> _log;
    /// <summary>
    /// Runs an action on the UI thread and returns when it has been run or queued.
    /// </summary>
    private readonly Func<Action, Task> _uiInvoke;

    [ObservableProperty]
    private string _tooltipText = "SysaVan";

    public TrayIconViewModel(
        MainWindowViewModel shell,
        IFolderLauncher folderLauncher,
        IAppPaths paths,
        ITokenStore tokenStore,
        BoothNotificationBus bus,
        ILogger<TrayIconViewModel> log)
        : this(shell, folderLauncher, paths, tokenStore, bus, log, BuildDispatcherInvoker(Dispatcher.CurrentDispatcher))
    {
    }

    internal TrayIconViewModel(
        MainWindowViewModel shell,
        IFolderLauncher folderLauncher,
        IAppPaths paths,
        ITokenStore tokenStore,
        BoothNotificationBus bus,
        ILogger<TrayIconViewModel> log,
        Func<Action, Task> uiInvoke)
    {
        _shell = shell;
        _folderLauncher = folderLauncher;
        _paths = paths;
        _tokenStore = tokenStore;
        _log = log;
        _uiInvoke = uiInvoke;

        // Sets the backing field directly, so no PropertyChanged is raised during construction.
        _tooltipText = BuildTooltip(tokenStore.Current);

        // Refresh the tooltip when the device's metadata (its name) changes.
        bus.DeviceMetadataChanged += OnDeviceMetadataChanged;
    }

    private void OnDeviceMetadataChanged(object? sender, EventArgs e)
    {
        // Reads the token store again at run time so the latest device name is shown; the returned
        // task is discarded.
        _ = _uiInvoke(() => TooltipText = BuildTooltip(_tokenStore.Current));
    }

    /// <summary>
    /// For example, a null token yields just "SysaVan".
    /// </summary>
    private static string BuildTooltip(DeviceTokenInfo? token)
        => token is null ? "SysaVan" : $"SysaVan — {token.DeviceName}";

    private static Func<Action, Task> BuildDispatcherInvoker(Dispatcher dispatcher)
    {
        return action =>
        {
            // On the UI thread the action runs inline; elsewhere InvokeAsync queues it, and the
            // task finishes once it has run.
            if (dispatcher.CheckAccess())
            {
                action();
                return Task.CompletedTask;
            }

            return dispatcher.InvokeAsync(action).Task;
        };
    }

    /// <summary>
    /// Brings the main window to the front. Each tray command logs and swallows its own
    /// failure.
    /// </summary>
    [RelayCommand]
    private void OpenMainWindow()
    {
        try
        {
            _shell.ShowMainWindow();
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Tray OpenMainWindow command failed");
        }
    }

    [RelayCommand]
    private void OpenSettings()
    {
        try
        {
            // The task is discarded, so this catch only sees exceptions thrown before the call
            // returns its task.
            _ = _shell.RequestNavigateToSettingsAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Tray OpenSettings command failed");
        }
    }

    [RelayCommand]
    private void OpenLogsFolder()
    {
        try
        {
            _folderLauncher.OpenFolder(_paths.LogsDirectory);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Tray OpenLogsFolder command failed");
        }
    }

    [RelayCommand]
    private void Quit()
    {
        try
        {
            _shell.RequestQuit();
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Tray Quit command failed; falling back to Application.Shutdown()");
            // Application.Current can be null, hence the null-conditional call.
            Application.Current?.Shutdown();
        }
    }
}
