using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SysaVan.Booth.Services.Capture.Flow;
using SysaVan.Booth.Services.Capture.Kiosk;

namespace SysaVan.Booth.ViewModels.Capture;

/// <summary>
/// Bindable points over the Guest screen, for the dashboard's dev row: Open,
/// Preview (an error / closed sample) and the camera check.
/// </summary>
public sealed partial class GuestScreenButtonViewModel : ObservableObject, IDisposable
{
    private readonly GuestScreen _guestScreen;
    private readonly FlowRunner _runner;
    private readonly Func<Action, Task> _uiInvoke;
    private readonly EventHandler _handler;
    private readonly EventHandler<FlowChangedEventArgs> _flowHandler;

    /// <summary>
    /// Built on the thread that constructs it, so the dashboard must create this on its UI thread;
    /// a dispatcher captured elsewhere would marshal Refresh to the wrong thread.
    /// </summary>
    public GuestScreenButtonViewModel(GuestScreen guestScreen, FlowRunner runner, CameraCheckViewModel? cameraCheck = null)
        : this(guestScreen, runner, BuildDispatcherInvoker(System.Windows.Threading.Dispatcher.CurrentDispatcher), cameraCheck)
    {
    }

    /// <summary>The seam the dispatcher-derived constructor builds — a test passes a
    /// trivial one, since a WPF Dispatcher is STA-bound and the vstest runner thread
    /// is not (same shape as RuntimeStatusIndicator).</summary>
    internal GuestScreenButtonViewModel(GuestScreen guestScreen, FlowRunner runner,
        Func<Action, Task> uiInvoke, CameraCheckViewModel? cameraCheck = null)
    {
        _guestScreen = guestScreen;
        _runner = runner;
        _uiInvoke = uiInvoke;
        CameraCheck = cameraCheck;
        // Both events may fire off the UI thread, so Refresh is routed through the invoker; the
        // returned task is dropped, so the raiser never waits for the UI.
        _handler = (_, _) => _uiInvoke(Refresh);
        _flowHandler = (_, _) => _uiInvoke(Refresh);
        _guestScreen.Changed += _handler;
        // The open flow's final busy screen can sit until the session ends, and
        // StartFlowAsync's own banner reset runs before the flow does — the flow's
        // Changed is what lets Open unlock then.
        _runner.Changed += _flowHandler;
        // Seeds the four flags from current state, since no Changed event may arrive before the
        // first binding reads them.
        Refresh();
    }

    public void Dispose()
    {
        // Unhooks the same delegate instances stored at construction; a fresh lambda here would
        // leave the view model rooted by the screen and runner.
        _guestScreen.Changed -= _handler;
        _runner.Changed -= _flowHandler;
    }

    /// <summary>
    /// CanOpen gates all three commands, so its change must requery each of them.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OpenCommand), nameof(PreviewCommand), nameof(OpenCameraCheckCommand))]
    private bool _canOpen;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OpenCommand))]
    private bool _isOpen;

    /// <summary>A settings-preview page is up — Preview swaps the sample back out
    /// rather than going greyed (its sample replaces whatever the screen was showing).</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PreviewCommand))]
    private bool _isPreviewing;

    /// <summary>A session is running — the flow's busy/ask/pay pages own the Guest
    /// screen until it ends, so Preview waits (a sample over them would strand the
    /// flow's screen id once the flow's own image publish dedupes).</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PreviewCommand), nameof(OpenCameraCheckCommand))]
    private bool _inSession;

    [RelayCommand(CanExecute = nameof(CanOpenNow))]
    private Task OpenAsync() => _guestScreen.OpenAsync();

    /// <summary>
    /// Open stays greyed while the screen is already open, even when opening is otherwise allowed.
    /// </summary>
    private bool CanOpenNow() => CanOpen && !IsOpen;

    [RelayCommand(CanExecute = nameof(CanPreviewNow))]
    private Task PreviewAsync() => _guestScreen.PreviewAsync();

    private bool CanPreviewNow() => CanOpen && !IsPreviewing && !InSession;

    /// <summary>The kiosk's camera-check dialog, opened from the Guest button row
    /// (design [[11]] section 7.6); null where the caller builds without it.</summary>
    public CameraCheckViewModel? CameraCheck { get; }

    [RelayCommand(CanExecute = nameof(CanOpenCameraCheckNow))]
    private Task OpenCameraCheckAsync() =>
        CameraCheck?.OpenAsync(CameraCheckHost.Dashboard) ?? Task.CompletedTask;

    /// <summary>
    /// Without a camera-check dialog the command never enables, so the null fallback in
    /// OpenCameraCheckAsync only guards a direct call.
    /// </summary>
    private bool CanOpenCameraCheckNow() => CameraCheck is not null && CanOpen && !InSession;

    private void Refresh()
    {
        // Each assignment raises PropertyChanged only on a real change, so repeated Changed events
        // cost nothing beyond the reads.
        CanOpen = _guestScreen.CanOpen;
        IsOpen = _guestScreen.IsOpen;
        IsPreviewing = _guestScreen.Preview is not null;
        InSession = _runner.Session is not null;
    }

    private static Func<Action, Task> BuildDispatcherInvoker(System.Windows.Threading.Dispatcher dispatcher)
        => action =>
        {
            // Runs inline when already on the dispatcher thread, so a Refresh from the constructor
            // completes before the first binding.
            if (dispatcher.CheckAccess())
            {
                action();
                return Task.CompletedTask;
            }

            // Queued at normal priority; the task completes once the action has run on the UI
            // thread.
            return dispatcher.InvokeAsync(action).Task;
        };
}
