using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using SysaVan.Booth.ViewModels.Capture;

namespace SysaVan.Booth.Views.Capture;

/// <summary>
/// A box that draws one line of the guest's copy, worked out from the smart state: the status
/// line, the QR's wait, the preview's failure. It repaints when the line changes.
/// </summary>
internal class SmartLineControl : FrameworkElement, IDisposable
{
    private readonly Func<GuestSmartState, string?> _line;
    private readonly Brush _text;
    private string? _shown;
    private bool _disposed;

    public SmartLineControl(StudioSmartBoxContext context, GuestSmartState smart, Func<GuestSmartState, string?> line)
    {
        Smart = smart;
        _line = line;
        _text = SmartText.Brush(context.Colors.Text, 1);
        IsHitTestVisible = false;
        Smart.PropertyChanged += OnSmartChanged;
        _shown = _line(Smart);
    }

    protected GuestSmartState Smart { get; }

    /// <summary>The line shown now; null when there is none.</summary>
    internal string? Line => _shown;

    public virtual void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Smart.PropertyChanged -= OnSmartChanged;
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        var size = RenderSize;
        if (_shown is { } line)
            SmartText.Draw(drawingContext, line, new Point(size.Width / 2, size.Height / 2), size.Height * 0.6, size.Width * 0.96, _text);
    }

    protected virtual void OnShooting() { }

    private void OnSmartChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_disposed || e.PropertyName != nameof(GuestSmartState.Shooting)) return;
        var line = _line(Smart);
        if (!string.Equals(line, _shown, StringComparison.Ordinal))
        {
            _shown = line;
            InvalidateVisual();
        }
        OnShooting();
    }
}

/// <summary>The status box: the one line <see cref="GuestShooting.StatusLine"/> gives, or nothing.</summary>
public sealed class StatusLineBox : IStudioSmartBox
{
    public FrameworkElement Create(StudioSmartBoxContext context) =>
        context.Smart is { } smart
            ? new SmartLineControl(context, smart, state => state.Shooting.StatusLine(state.Copy))
            : new FrameworkElement { IsHitTestVisible = false };
}

/// <summary>The live view box: the camera's picture cropped to the next shot's window.</summary>
public sealed class LiveViewBox : IStudioSmartBox
{
    public FrameworkElement Create(StudioSmartBoxContext context) =>
        context.Smart is { } smart
            ? new CameraViewPicture { Smart = smart, WaitingText = smart.Copy.CameraWaking }
            : StudioSmartBoxes.Placeholder(context.Colors);
}

/// <summary>The options box: the element's choice tiles (look, mode, print, AI).</summary>
public sealed class OptionsBox : IStudioSmartBox
{
    public FrameworkElement Create(StudioSmartBoxContext context) => new ChoiceTilesControl(context);
}
