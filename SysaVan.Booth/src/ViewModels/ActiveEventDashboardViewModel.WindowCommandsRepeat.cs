/*
 * Partial dashboard view model that holds observable state for the latest-prints step, the idle QR
 * preview, the Printing window and the speed-test window, along with change hooks and commands for
 * the event lifecycle and the print queue. Each change hook re-raises the computed properties and
 * command CanExecute states that depend on the changed field. StartEventAsync clears the pause
 * state, waits on setup, attaches a cloud session and only then starts the
 * BoothRuntimeCoordinator. StopEventAsync asks the host through a modal dialog and then either
 * stops the coordinator and leaves the dashboard or applies the paused state. Several commands
 * hand a URL, a settings URI or a folder to the shell through Process.Start.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IOPath = System.IO.Path;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SysaVan.Booth.Api;
using DataLayer = SysaVan.Booth.Data;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services;
using WpfApplication = System.Windows.Application;

namespace SysaVan.Booth.ViewModels;

public sealed partial class ActiveEventDashboardViewModel : ObservableObject, IDisposable
{
    // ---- Step 4 (Latest prints) ----------------------------------------

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LatestTitle))]
    [NotifyPropertyChangedFor(nameof(AllLatestLabel))]
    [NotifyPropertyChangedFor(nameof(LatestEmptyLine))]
    private bool _showsLatestPrints;

    [ObservableProperty]
    private int _latestColumns;

    [ObservableProperty]
    private int _latestRows;

    /// <summary>
    /// Changing the count also re-raises EventPhotosWord, so the wording shown next to the number
    /// stays in step with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EventPhotosWord))]
    private int _eventPhotoCount;

    // ---- Idle screen preview (QR block) ---------------------------------

    [ObservableProperty]
    private string _lastPhotoLine;

    /// <summary>
    /// Drives the hero <c>ContentControl</c> template: Nothing, or a contextual
    /// QR block when there is something to share.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBigQrOpen))]
    [NotifyPropertyChangedFor(nameof(IsBigQrGallery))]
    [NotifyPropertyChangedFor(nameof(IsBigQrStation))]
    private GuestLink? _bigQr;

    // ---- Printing window -----------------------------------------------

    [ObservableProperty]
    private bool _isPrintingOpen;

    /// <summary>
    /// Each tab flag is computed from this value, so all three are re-raised whenever the selected
    /// tab changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPhotosTab))]
    [NotifyPropertyChangedFor(nameof(IsQueueTab))]
    [NotifyPropertyChangedFor(nameof(IsSettingsTab))]
    private PrintingTab _printingTab;

    /// <summary>
    /// Restricts Printing to just the Photos tab.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PrintingWindowTitle))]
    private bool _isPhotosOnly;

    // ---- Connection speed tester (<see cref="SpeedTestWindow"/>) ----------

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSpeedTestOpen))]
    [NotifyPropertyChangedFor(nameof(IsSpeedTestTesting))]
    [NotifyPropertyChangedFor(nameof(IsSpeedTestResult))]
    [NotifyPropertyChangedFor(nameof(IsSpeedTestFailed))]
    private SpeedTestWindow _speedTestWindow;

    /// <summary>
    /// Set by TestUploadSpeedAsync as invariant-culture text with two decimals; for example, 8.5
    /// becomes "8.50".
    /// </summary>
    [ObservableProperty]
    private string _speedTestMbps;

    [ObservableProperty]
    private string _speedTestTestedAt;

    /// <summary>
    /// Filled from SpeedTestFailureReason.From when an upload speed test throws.
    /// </summary>
    [ObservableProperty]
    private string _speedTestProblem;

    /// <summary>
    /// Keeps the last picked event. A null context, or a context with no selected event, leaves the
    /// previous _picked in place.
    /// </summary>
    partial void OnContextChanged(ContinueContext? value)
    {
        UpdateEventNameDisplay();
        var pick = value?.SelectedEvent;
        if (pick is not null)
            _picked = pick;
    }

    /// <summary>
    /// Eight commands gate on IsRunning, and the generated commands do not re-query CanExecute by
    /// themselves, so each one is notified here.
    /// </summary>
    partial void OnIsRunningChanged(bool value)
    {
        OnPropertyChanged(nameof(StatusHeaderLabel));
        OnPropertyChanged(nameof(ShouldPulseStatusDot));
        StopEventCommand.NotifyCanExecuteChanged();
        RetryAllFailedCommand.NotifyCanExecuteChanged();
        RetryAllFailedSharesCommand.NotifyCanExecuteChanged();
        RetryFailedTransformsCommand.NotifyCanExecuteChanged();
        PauseEventCommand.NotifyCanExecuteChanged();
        ResumeEventCommand.NotifyCanExecuteChanged();
        BackToEventsCommand.NotifyCanExecuteChanged();
        StartEventCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The header chrome and status label read the session flag, so they must refresh when it
    /// flips.
    /// </summary>
    partial void OnHasActiveEventSessionChanged(bool value)
    {
        RaiseDashboardHeaderChromeBindings();
        OnPropertyChanged(nameof(StatusHeaderLabel));
        OnPropertyChanged(nameof(ShouldPulseStatusDot));
    }

    partial void OnIsEventPausedChanged(bool value)
    {
        OnPropertyChanged(nameof(StatusHeaderLabel));
        OnPropertyChanged(nameof(ShouldPulseStatusDot));
        RaiseDashboardHeaderChromeBindings();
    }

    /// <summary>
    /// HasFailures is derived from FailedCount, and the retry-all command's CanExecute depends on
    /// it.
    /// </summary>
    partial void OnFailedCountChanged(int value)
    {
        OnPropertyChanged(nameof(HasFailures));
        RetryAllFailedCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The share counterpart of the failed-job hook: it re-raises HasShareFailures and refreshes
    /// the share retry command.
    /// </summary>
    partial void OnShareFailedCountChanged(int value)
    {
        OnPropertyChanged(nameof(HasShareFailures));
        RetryAllFailedSharesCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Picking a printer deselects the waiting pane. Setting the row to null leaves the flag as it
    /// is, which is what lets SelectWaitingPane clear the row and then set the flag.
    /// </summary>
    partial void OnSelectedPrinterRowChanged(PrintPrinterRowViewModel? value)
    {
        if (value is not null)
            IsWaitingPaneSelected = false;
    }

    // ---- Print health ---------------------------------------------------

    /// <summary>
    /// Selects the Printing window's "jobs waiting" pane — the fallback detail
    /// view when no specific printer is selected. Clearing
    /// <see cref="SelectedPrinterRow"/> matters because the detail area checks
    /// it first.
    /// </summary>
    [RelayCommand]
    private void SelectWaitingPane()
    {
        SelectedPrinterRow = null;
        IsWaitingPaneSelected = true;
    }

    /// <summary>
    /// A stale reading or a non-positive value shows an em dash instead of a number; for example, 0
    /// shows "—".
    /// </summary>
    partial void OnUploadSpeedMbpsChanged(double value)
    {
        if (_isUploadSpeedStale || value <= 0)
        {
            UploadSpeedMbpsDisplay = "—";
            return;
        }

        UploadSpeedMbpsDisplay = MbpsDisplay(value);
    }

    partial void OnIsOfflineChanged(bool value)
    {
        // Only when a sync time is known: going offline shows the saved-notice text and coming
        // back online shows the started-offline text, both in the local time zone. With no sync
        // time, the notice stays unchanged.
        if (_startNoticeSyncedAt is { } syncedAt)
            StartNotice = value
                ? SyncResult.UsingSavedNotice(syncedAt, _time.LocalTimeZone)
                : SyncResult.StartedOfflineNotice(syncedAt, _time.LocalTimeZone);

        OnPropertyChanged(nameof(StatusHeaderLabel));
        OnPropertyChanged(nameof(ShouldPulseStatusDot));
    }

    partial void OnStartNoticeChanged(string? value)
    {
        // Clearing the notice forgets the sync time, so later offline toggles do not rebuild it.
        if (value is null)
            _startNoticeSyncedAt = null;
    }

    partial void OnIsWatchFolderMissingChanged(bool value) =>
        OnPropertyChanged(nameof(WatchFolderPath));

    [RelayCommand(CanExecute = nameof(CanStopEvent))]
    private async Task StopEventAsync()
    {
        // When nothing is running, Stop acts as a plain return to the events list.
        if (!IsRunning)
        {
            BackToEvents();
            return;
        }

        // The dialog needs an owner: the main window, or else the first open window. If no window
        // exists, nothing happens.
        var host = WpfApplication.Current?.MainWindow ?? WpfApplication.Current?.Windows.OfType<Window>().FirstOrDefault();
        if (host is null)
            return;

        var dialog = new HostStopEventHawkWindow(EventName)
        {
            Owner = host
        };
        // ShowDialog blocks until the dialog closes, so ChoosenAction is read only after the host
        // has chosen.
        dialog.ShowDialog();

        switch (dialog.ChoosenAction)
        {
            case HostStopEventHawkAction.Stop:
                // The reason is stored before the coordinator stops, and the session, running and
                // paused flags are all cleared before navigating away. Any other outcome, such as
                // closing the dialog, does nothing.
                _stopReason = dialog.Reason;
                var coordinator = _serviceProvider.GetRequiredService<BoothRuntimeCoordinator>();
                await coordinator.StopAsync();
                IsRunning = false;
                HasActiveEventSession = false;
                IsEventPaused = false;
                _onBackToEvents();
                break;
            case HostStopEventHawkAction.Pause:
                await _pauseService.ApplyPausedStateAsync();
                break;
            default:
                break;
        }
    }

    [RelayCommand(CanExecute = nameof(CanPauseEvent))]
    private async Task PauseEventAsync() => await _pauseService.ApplyPausedStateAsync();

    [RelayCommand(CanExecute = nameof(CanResumeEvent))]
    private async Task ResumeEventAsync() => await _pauseService.ApplyResumeStateAsync();

    [RelayCommand]
    private void OpenDashboardHelp()
    {
        // A URL that fails normalization opens nothing; UseShellExecute lets the shell pass the
        // URL to the default browser.
        var url = BoothSetupFlowViewModel.NormalizeWebUrl(BoothSetupFlowViewModel.DashboardHelpPageUrl);
        if (url is null)
            return;

        var psi = new ProcessStartInfo(url.AbsoluteUri)
        {
            UseShellExecute = true
        };
        Process.Start(psi);
    }

    [RelayCommand]
    private void ToggleMore() => ShowMore = !ShowMore;

    [RelayCommand]
    private void OpenFolderCopies()
    {
        // The folder-copies option lives on the Settings tab, so the Printing window opens
        // directly on that tab.
        IsPrintingOpen = true;
        PrintingTab = PrintingTab.Settings;
    }

    /// <summary>
    /// Opens the event export page on the SysaVan portal —
    /// not a local file path.
    /// </summary>
    [RelayCommand]
    private async Task OpenExportAsync()
    {
        var url = BoothSetupFlowViewModel.NormalizeWebUrl(BoothSetupFlowViewModel.DashboardExportPageUrl);
        if (url is null)
            return;

        var psi = new ProcessStartInfo(url.AbsoluteUri)
        {
            UseShellExecute = true
        };
        var process = Process.Start(psi);
        // The URL open is logged with the database, host instance id, the selected event id
        // (possibly null) and the started process.
        await AutoPrintLog.LogUrlOpenAsync(FindDb(), HostInstanceId, _selected?.Id, "dashboard", process);
    }

    [RelayCommand]
    private void OpenPhotosFolder()
    {
        var folder = ExportFolderResolver.Resolve(_cloudConfig);

        // Path.Exists accepts either a file or a directory. When it is false, the path is logged
        // and shown to the host instead of being opened.
        if (Path.Exists(folder))
            Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
        else
        {
            GuiLog.Info($"Export folder not available: {folder}", "Folder");
            Dialogs.ShowInfo(
                "Folder not available",
                $"Nothing to open right now — the export folder has been removed or isn't available.\n\n{folder}",
                confirmLabel: "OK", cancelLabel: null, owner: null);
        }
    }

    [RelayCommand]
    private void OpenNetworkSettings()
    {
        // The ms-settings URI opens the Windows network settings page through the shell.
        var psi = new ProcessStartInfo("ms-settings:network") { UseShellExecute = true };
        Process.Start(psi);
    }

    /// <summary>
    /// Confirms the still-picked event is ready, then starts the booth runtime.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStartEvent))]
    private async Task StartEventAsync()
    {
        // A start needs either an existing session or exactly one selected event; for example, two
        // selected events with no session return here.
        if (!HasActiveEventSession && SelectedEvents.Count != 1)
            return;

        // Any earlier pause state is cleared first; it is re-read with Load only after the cloud
        // session attaches.
        _pauseService.Clear();

        await GuiLog.BlockForNonBlockingAsync(SyncStatus);
        await GuiLog.BlockForNonBlockingAsync(SelectedEvents.Select(s => s.Id).ToList());

        await GuiLog.BlockForNonBlockingAsync(QueueSetupForPrintingAsync());

        CloudSessionResult cloud;
        try
        {
            // A thrown error resets IsStarting, is logged and is shown, and the method returns
            // before the coordinator starts.
            cloud = await GuiLog.BlockForNonBlockingAsync(AttachCloudSessionAsync());
        }

        catch (Exception ex)
        {
            IsStarting = false;
            GuiLog.LogErrorWithSentry(ex, "InitializeEventRuntimeAsync");
            ErrorMessage = ex.Message;
            return;
        }
        // An unsuccessful result takes the same early exit but shows the result's own message
        // without logging.
        if (!cloud.Success)
        {
            IsStarting = false;
            ErrorMessage = cloud.ErrorMessage;
            return;
        }
        HasActiveEventSession = true;

        // The paused state is re-read from the pause service after the session becomes active.
        IsEventPaused = _pauseService.Load();

        var coordinator = _serviceProvider.GetRequiredService<BoothRuntimeCoordinator>();
        await coordinator.StartAsync();

        IsStarting = false;
        // Setting IsRunning triggers OnIsRunningChanged, which re-evaluates every lifecycle
        // command's CanExecute.
        IsRunning = true;
        HasActiveEventSession = true;

        await RefreshAsync();
        UpdateEventNameDisplay();
    }

    [RelayCommand(CanExecute = nameof(CanBackToEvents))]
    private void BackToEvents() => _onBackToEvents();

    /// <summary>Turns auto-print on or off — <see cref="PrintPrefsService"/> owns the confirm dialog and the save.</summary>
    [RelayCommand]
    private async void ChangeAutoPrint()
    {
        // A null result means the host cancelled, and the current setting is kept.
        var chosen = await _prefsService.ChangeAutoPrintAsync(IsAutoPrintEnabled);
        if (chosen is not null)
            IsAutoPrintEnabled = chosen.Value;
    }

    // ---- Printing window: queue actions ---------------------------------

    [RelayCommand(CanExecute = nameof(CanRetryAllFailed))]
    private async void RetryAllFailed()
    {
        // The log line is written only when the database reports at least one retried job, and it
        // uses FailedCount from before the refresh; for example, 1 gives "Retried 1 failed job."
        if (await _db.RetryAllFailedAsync() > 0)
            GuiLog.Info($"Retried {FailedCount} failed job{(FailedCount == 1 ? "" : "s")}.");
        await RefreshAsync();
    }

    [RelayCommand(CanExecute = nameof(CanTestUploadSpeed))]
    private async Task TestUploadSpeedAsync(CancellationToken cancellationToken)
    {
        // Without a configured API client, the panel opens with a sign-in notice and no test runs.
        if (!ApiClientFactory.IsConfigured)
        {
            IsUploadSpeedOpen = true;
            UploadSpeedUnavailableNotice = "Sign in to connect first.";
            return;
        }

        IsUploadSpeedOpen = true;
        // The Testing state is shown before the long await, so the window reflects progress while
        // the test runs.
        UploadSpeedTestResult = SpeedTestWindow.Testing;
        UploadSpeedUnavailableNotice = null;

        try
        {
            var mbps = await ApiClient.RunUploadSpeedTestAsync(ApiClientFactory.Shared, timeoutSeconds: 90);

            // The result is saved with a UTC timestamp, and the tested-at value is then read back
            // from the database to build the relative display.
            await _db.SetConnectionSpeedTestAsync(mbps, DateTime.UtcNow);
            UploadSpeedMbps = mbps;
            UploadSpeedMbpsDisplay = MbpsDisplay(mbps);
            TestedAtDisplay = RelativeTimeDisplay(await _db.GetConnectionSpeedTestedAtAsync());

            SpeedTestMbps = mbps.ToString("F2", CultureInfo.InvariantCulture);
            SpeedTestTestedAt = "just now";
            UploadSpeedTestResult = SpeedTestWindow.Result;
        }
        catch (Exception ex)
        {
            // On failure, only the problem text and the Failed state change.
            GuiLog.LogWarningWithSentry(ex, "TestUploadSpeedAsync");
            SpeedTestProblem = SpeedTestFailureReason.From(ex);
            // Leave previous uploadSpeedMbps / tested-at values untouched on failure.
            UploadSpeedTestResult = SpeedTestWindow.Failed;
        }
    }

    [RelayCommand(CanExecute = nameof(CanRetryAllFailedShares))]
    private async void RetryAllFailedShares()
    {
        // The message pluralizes by the current ShareFailedCount, for example "Retried 2 failed
        // shares."
        if (await _db.RetryAllFailedSharesAsync() > 0)
            GuiLog.Info($"Retried {ShareFailedCount} failed share{(ShareFailedCount == 1 ? "" : "s")}.");
    }

    [RelayCommand]
    private async void RetryRow(long id)
    {
        // A single queue row is retried by its id, and the view then refreshes to show its new
        // status.
        await _db.RetryAsync(id);
        await RefreshAsync();
    }
}
