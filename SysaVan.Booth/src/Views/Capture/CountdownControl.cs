using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using SysaVan.Booth.Services.Capture.Session;
using SysaVan.Booth.ViewModels.Capture;

namespace SysaVan.Booth.Views.Capture;

/// <summary>
/// The countdown to a shot: the seconds left inside a ring that runs down over the whole
/// countdown, and "Smile!" at zero. It draws only while the engine counts down, and repaints
/// each frame only while it does.
/// </summary>
internal sealed class CountdownControl : FrameworkElement, IDisposable
{
    private readonly GuestSmartState _smart;
    private readonly Brush _track;
    private readonly Brush _ring;
    private readonly Brush _text;
    private (int? Seconds, double Left) _shown;
    private bool _animating;
    private bool _disposed;

    public CountdownControl(StudioSmartBoxContext context, GuestSmartState smart)
    {
        _smart = smart;
        _track = SmartText.Brush(context.Colors.Dark, 0.55);
        _ring = SmartText.Brush(context.Colors.Main, 1);
        _text = SmartText.Brush(context.Colors.Text, 1);
        IsHitTestVisible = false;
        _smart.PropertyChanged += OnSmartChanged;
        Update();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _smart.PropertyChanged -= OnSmartChanged;
        Animate(false);
    }

    /// <summary>
    /// The arc of a ring from twelve o'clock, clockwise, over <paramref name="left"/> of the
    /// circle (0..1): the whole circle at 1, nothing at 0.
    /// </summary>
    public static Geometry Arc(Point center, double radius, double left)
    {
        if (left <= 0 || radius <= 0) return Geometry.Empty;
        if (left >= 1) return new EllipseGeometry(center, radius, radius);
        var angle = 2 * Math.PI * left;
        var start = new Point(center.X, center.Y - radius);
        var end = new Point(center.X + radius * Math.Sin(angle), center.Y - radius * Math.Cos(angle));
        var figure = new PathFigure { StartPoint = start, IsClosed = false };
        figure.Segments.Add(new ArcSegment(end, new Size(radius, radius), 0, left > 0.5, SweepDirection.Clockwise, true));
        var geometry = new PathGeometry([figure]);
        geometry.Freeze();
        return geometry;
    }

    /// <summary>Seconds left (null when not counting) and the share of the countdown still to run.</summary>
    private (int? Seconds, double Left) Face()
    {
        var shooting = _smart.Shooting;
        if (shooting.Engine is not { Activity: CaptureActivity.Countdown, Until: { } until }) return (null, 0);
        var left = until - _smart.Clock.GetUtcNow();
        var length = TimeSpan.FromSeconds(Math.Max(1, shooting.TakePhotos.CountdownSeconds));
        return (Math.Max(0, (int)Math.Ceiling(left.TotalSeconds)), Math.Clamp(left / length, 0, 1));
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        var face = _shown = Face();
        var size = RenderSize;
        var diameter = Math.Min(size.Width, size.Height);
        if (face.Seconds is not { } seconds || diameter <= 0) return;

        var center = new Point(size.Width / 2, size.Height / 2);
        var stroke = diameter * 0.06;
        var radius = (diameter - stroke) / 2;
        drawingContext.DrawEllipse(_track, null, center, radius + stroke / 2, radius + stroke / 2);
        drawingContext.DrawGeometry(null, new Pen(_ring, stroke) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round },
            Arc(center, radius, face.Left));
        // At zero the shot is going: the guest is asked to smile instead of shown a 0.
        var text = seconds > 0 ? seconds.ToString(CultureInfo.InvariantCulture) : _smart.Copy.Smile;
        SmartText.Draw(drawingContext, text, center, diameter * 0.45, radius * 1.5, _text);
    }

    private void OnSmartChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(GuestSmartState.Shooting)) Update();
    }

    private void Update()
    {
        InvalidateVisual();
        Animate(_smart.Shooting.Engine.Activity == CaptureActivity.Countdown);
    }

    private void Animate(bool on)
    {
        on &= !_disposed;
        if (on == _animating) return;
        _animating = on;
        if (on) CompositionTarget.Rendering += OnRendering;
        else CompositionTarget.Rendering -= OnRendering;
    }

    private void OnRendering(object? sender, EventArgs e)
    {
        // Most frames change nothing shown; only a new second or a visible step of the ring repaints.
        var face = Face();
        if (face.Seconds == _shown.Seconds && Math.Abs(face.Left - _shown.Left) < 0.002) return;
        InvalidateVisual();
    }
}
