using CommunityToolkit.Mvvm.ComponentModel;
using SysaVan.Booth.Services.Capture;
using SysaVan.Booth.Services.Capture.Kiosk;
using SysaVan.Booth.Services.Compositing;

namespace SysaVan.Booth.ViewModels.Capture;

/// <summary>
/// The booth's always-visible health line, above the top bar. The <see cref="GuestScreen"/>
/// summary when the preview can open; otherwise the start-line reason that gates capture.
/// </summary>
public sealed partial class BoothHealthBannerViewModel : ObservableObject, IDisposable
{
    private readonly GuestScreen _guestScreen;
    private readonly CaptureStartLineSignal? _startLine;
    private readonly Func<Action, Task> _uiInvoke;
    private readonly EventHandler _handler;

    /// <summary>What to show, or null when everything is in order.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Shows))]
    private string? _line;

    /// <summary>
    /// Captures the dispatcher of the constructing thread, so this must be created on the UI
    /// thread.
    /// </summary>
    public BoothHealthBannerViewModel(GuestScreen guestScreen, CaptureStartLineSignal? startLine = null)
        : this(guestScreen, BuildDispatcherInvoker(System.Windows.Threading.Dispatcher.CurrentDispatcher), startLine) { }

    internal BoothHealthBannerViewModel(GuestScreen guestScreen, Func<Action, Task> uiInvoke,
        CaptureStartLineSignal? startLine = null)
    {
        _guestScreen = guestScreen;
        _startLine = startLine;
        _uiInvoke = uiInvoke;
        // Handler is both a reaction to a worker-thread notification (marshal) and a simple dispatcher callback (no marshal).
        _handler = (_, _) => _uiInvoke(Refresh);
        _guestScreen.Changed += _handler;
        if (_startLine is not null) _startLine.Changed += _handler;
        Refresh();
    }

    public bool Shows => Line is not null;

    public void Dispose()
    {
        // Both handlers must be detached with the same delegate instance, or the sources keep this
        // view model alive and keep refreshing it.
        _guestScreen.Changed -= _handler;
        if (_startLine is not null) _startLine.Changed -= _handler;
    }

    private void Refresh()
    {
        // While the preview cannot open, only the start-line reason is shown; with no start-line
        // signal the banner hides.
        if (!_guestScreen.CanOpen)
        {
            Line = _startLine?.Line;
            return;
        }

        var parts = new List<string>();
        Add(parts, BoothHealthLines.For(_guestScreen.Health));
        parts.AddRange(_guestScreen.CameraLines);
        // Operator and overlay warnings only apply to an open preview with a chosen setup.
        if (_guestScreen.IsOpen)
        {
            var choice = _guestScreen.Choice;
            Add(parts, choice?.OperatorLine);
            Add(parts, CaptureOverlayCheck.Warning(choice?.Preset?.Overlay, default(CameraOrientation?)));
        }
        // Empty parts are never added, so an all-clear state yields null and Shows is false rather
        // than an empty banner.
        Line = parts.Count == 0 ? null : string.Join(" · ", parts);
    }

    private static void Add(List<string> parts, string? part)
    {
        if (!string.IsNullOrEmpty(part)) parts.Add(part);
    }

    private static Func<Action, Task> BuildDispatcherInvoker(System.Windows.Threading.Dispatcher dispatcher)
        => action =>
        {
            // On the UI thread the action runs synchronously, so the constructor's own path and
            // dispatcher callbacks see Line updated before returning.
            if (dispatcher.CheckAccess())
            {
                action();
                return Task.CompletedTask;
            }
            return dispatcher.InvokeAsync(action).Task;
        };
}

/// <summary>One zoom step shown as a pill; its text is <see cref="Label"/>.</summary>
/// <param name="Step">0-based index of the step.</param>
/// <param name="Label">Pill text, e.g. <c>1×</c> or <c>4×</c>.</param>
/// <param name="IsCurrent">Whether this is the current step.</param>
public sealed record CameraCheckZoomStep(int Step, string Label, bool IsCurrent)
{
    public override string ToString() => Label;
}
