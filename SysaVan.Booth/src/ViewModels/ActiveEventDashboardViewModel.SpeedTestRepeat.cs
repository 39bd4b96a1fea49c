/*
 * Runs the upload speed-test popup as a small state machine over SpeedTestWindow and declares the
 * dashboard's observable counters and flags. A result or failure always stores its display text,
 * but it only moves the window out of Testing. A test that ends after the user cancelled or closed
 * the popup therefore updates the stored values without reopening it. The remaining properties are
 * generated by the MVVM toolkit. Their attributes re-raise notifications for dependent display
 * properties and refresh the CanExecute state of retry and cancel commands.
 */
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using SysaVan.Booth.Events;
using SysaVan.Booth.EventSessions;
using SysaVan.Booth.Services;
using SysaVan.CameraWorker;
using Sentry;

namespace SysaVan.Booth.ViewModels;

public sealed partial class ActiveEventDashboardViewModel : ObservableObject, IDisposable
{
    public bool IsSpeedTestTesting => SpeedTestWindow == SpeedTestWindow.Testing;
    public bool IsSpeedTestResult => SpeedTestWindow == SpeedTestWindow.Result;
    public bool IsSpeedTestFailed => SpeedTestWindow == SpeedTestWindow.Failed;

    [RelayCommand]
    private void CloseSpeedTest()
    {
        // Closing is ignored while a test runs, so the only way out of Testing is CancelSpeedTest,
        // which also stops the running command.
        if (SpeedTestWindow != SpeedTestWindow.Testing)
        {
            SpeedTestWindow = SpeedTestWindow.Closed;
        }
    }

    [RelayCommand]
    private void CancelSpeedTest()
    {
        // The window is closed before cancelling. Any result or failure the cancelled run still
        // reports then finds the window no longer in Testing and leaves it closed.
        SpeedTestWindow = SpeedTestWindow.Closed;
        TestUploadSpeedCommand.Cancel();
    }

    private void ShowSpeedTestResult(double mbps)
    {
        SpeedTestMbps = MbpsDisplay(mbps);
        // The time comes from the injected time provider and its local zone rather than the
        // machine clock. The invariant culture fixes the format, so 14:05 local shows as "Tested
        // at 2:05 PM".
        var localTest = TimeZoneInfo.ConvertTime(_time.GetUtcNow(), _time.LocalTimeZone);
        SpeedTestTestedAt = $"Tested at {localTest.ToString("h:mm tt", CultureInfo.InvariantCulture)}";
        if (SpeedTestWindow == SpeedTestWindow.Testing) SpeedTestWindow = SpeedTestWindow.Result;

    }

    private void ShowSpeedTestFailure(string failureReason)
    {
        // The raw failure reason is passed through ConnectionTestReason before it is shown.
        SpeedTestProblem = ConnectionTestReason(failureReason);
        if (SpeedTestWindow == SpeedTestWindow.Testing) SpeedTestWindow = SpeedTestWindow.Failed;

    }

    private void ResetSpeedTest()
    {
        SpeedTestWindow = SpeedTestWindow.Closed;
        // The command is cancelled only when IsTestingConnection reports a run in flight, so a
        // reset while idle just closes the window.
        if (IsTestingConnection) TestUploadSpeedCommand.Cancel();

    }

    [ObservableProperty]
    public partial bool IsStarting { get; set; }

    [ObservableProperty]
    public partial ContinueContext Context { get; set; }

    [ObservableProperty]
    public partial bool IsRunning { get; set; }

    [ObservableProperty]
    public partial bool HasActiveEventSession { get; set; }

    [ObservableProperty]
    public partial bool IsEventPaused { get; set; }

    [ObservableProperty]
    public partial string EventNameDisplay { get; set; }



    [ObservableProperty] public partial int UploadQueueDepth { get; set; }

    [ObservableProperty] public partial int ShareQueueDepth { get; set; }

    [ObservableProperty]
    public partial int FailedCount { get; set; }

    [ObservableProperty]
    public partial int ShareFailedCount { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TransformEmptyStateText))]
    public partial int UploadedCount { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UploadEmptyStateText))]
    public partial bool AnyUploaded { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShareEmptyStateText))]
    public partial bool AnyShareSent { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TransformCountsDisplay))]
    public partial int TransformedCount { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TransformCountsDisplay))]
    public partial int TransformingCount { get; set; }

    /// <summary>
    /// A single change to this count refreshes the counts text and the failure flag. It also
    /// re-evaluates whether RetryFailedTransformsCommand can execute.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TransformCountsDisplay))]
    [NotifyPropertyChangedFor(nameof(HasTransformFailures))]
    [NotifyCanExecuteChangedFor(nameof(RetryFailedTransformsCommand))]
    public partial int TransformFailedCount { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TransformCountsDisplay))]
    public partial bool ShowTransformCounts { get; set; }

    [ObservableProperty]
    public partial string TransformRetryWarning { get; set; }

    [ObservableProperty] public partial bool ShowPrintCard { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsAutoPrintLine))]
    public partial string AutoPrintLine { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsPrintLimitLine))]
    public partial string PrintLimitLine { get; set; }

    [ObservableProperty]
    public partial bool ShowsCameraSettings { get; set; }


    [ObservableProperty]
    public partial bool LiveGalleryEnabled { get; set; }

    /// <summary>
    /// Changing the queued count re-checks whether CancelQueuedPrintsCommand can execute.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CancelQueuedPrintsCommand))]
    public partial int PrintQueuedCount { get; set; }

    /// <summary>
    /// A change refreshes HasPrintFailures and whether RetryFailedPrintsCommand can execute.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPrintFailures))]
    [NotifyCanExecuteChangedFor(nameof(RetryFailedPrintsCommand))]
    public partial int PrintFailedCount { get; set; }

    [ObservableProperty] public partial int PrintWaitingCount { get; set; }

    [ObservableProperty] public partial bool IsWaitingPaneSelected { get; set; }

    [ObservableProperty]
    public partial string PrintCountLine { get; set; }

    /// <summary>
    /// A change re-raises HasOfflinePrinters, so bindings on that derived flag update together with
    /// the count.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasOfflinePrinters))]
    public partial int PrintOfflineCount { get; set; }
}
