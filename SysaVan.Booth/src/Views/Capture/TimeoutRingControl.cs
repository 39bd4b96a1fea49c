using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using SysaVan.Booth.Services.Capture.Kiosk;
using SysaVan.Booth.ViewModels.Capture;

namespace SysaVan.Booth.Views.Capture;

/// <summary>
/// The running screen's time left, as something the guest sees: a ring depleting over
/// the time that remains, with the seconds left in its middle. It repaints only when
/// what it shows has changed.
/// </summary>
internal sealed partial class TimeoutRingControl : FrameworkElement, IDisposable
{
    internal const double SizeShare = 0.1;
    internal const double MarginShare = 0.025;

    private readonly GuestSmartState _smart;
    private readonly Brush _track;
    private readonly Brush _ring;
    private readonly Brush _text;

    /// <summary>What the surface has drawn last, so a tick repaints only when it changed.</summary>
    private TimeoutRingFace _shown;
    private bool _animating;
    private bool _disposed;

    public TimeoutRingControl(GuestColors colors, GuestSmartState smart)
    {
        _smart = smart;
        _track = SmartText.Brush(colors.Dark, 0.55);
        _ring = SmartText.Brush(colors.Main, 1d);
        _text = SmartText.Brush(colors.Text, 1d);
        IsHitTestVisible = false;
        _smart.PropertyChanged += OnSmartChanged;
        Update();
    }

    /// <summary>
    /// What the ring shows now, from the clock and the time the screen's share ends.
    /// </summary>
    internal TimeoutRingFace Face => TimeoutRingFace.At(
        _smart.Clock.GetUtcNow(), _smart.Shooting.Share.EndsAt);

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _smart.PropertyChanged -= OnSmartChanged;
        // Stops the per-frame callback, which would otherwise keep this control reachable from the
        // static Rendering event.
        Animate(false);
    }

    /// <summary>
    /// One frame's check while the ring is animating: it repaints only when the face
    /// has changed since the last draw.
    /// </summary>
    internal void Tick()
    {
        var face = Face;
        // Most frames change nothing shown, so no repaint is asked for then.
        if (face == _shown) return;
        _shown = face;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        var face = Face;
        // Recording the drawn face here keeps Tick from repainting what a layout-driven render
        // already drew.
        _shown = face;
        var size = RenderSize;
        var diameter = Math.Min(size.Width, size.Height);
        // With no seconds left to show, or no room, nothing is drawn.
        if (face.Seconds is not { } seconds || diameter <= 0d) return;

        var center = new System.Windows.Point(size.Width / 2d, size.Height / 2d);
        // Stroke is a tenth of the diameter: at 200 the stroke is 20 and the ring's radius 90.
        var stroke = diameter * SizeShare;
        // the ring's stroke is centred on its circle, so its radius leaves half a stroke
        // to the edge; the track fills the whole circle behind it
        var radius = (diameter - stroke) / 2d;
        // The track's radius reaches the outer edge of the stroke, filling the whole circle behind
        // the ring.
        drawingContext.DrawEllipse(_track, null, center, radius + stroke / 2d, radius + stroke / 2d);
        drawingContext.DrawGeometry(null,
            new Pen(_ring, stroke) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round },
            CountdownControl.Arc(center, radius, face.Left));

        SmartText.Draw(drawingContext, seconds.ToString(CultureInfo.InvariantCulture),
            center, diameter * 0.32, radius * 1.3, _text);
    }

    private void OnSmartChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(GuestSmartState.Shooting)) Update();
    }

    private void Animate(bool on)
    {
        // Once disposed, the ring is never hooked to the frame clock again.
        on &= !_disposed;
        if (on == _animating) return;
        _animating = on;
        if (on) CompositionTarget.Rendering += OnRendering;
        else CompositionTarget.Rendering -= OnRendering;
    }

    private void OnRendering(object? sender, EventArgs e) => Tick();
}
