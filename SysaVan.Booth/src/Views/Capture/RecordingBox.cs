/*
 * Draws the guest's recording overlay from the shared smart state. It shows the time left over a
 * bar that shrinks toward the left, or the Done label once the clip may end. A tap on Done sends
 * the stop_recording action to the host view model. While the engine records, the control checks
 * the face on every composition frame and redraws only when the face has visibly changed.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using SysaVan.Booth.Services.Capture.Kiosk;
using SysaVan.Booth.Services.Capture.Session;
using SysaVan.Booth.ViewModels.Capture;

namespace SysaVan.Booth.Views.Capture;

/// <summary>
/// The recording box: while the camera films, the time left over a bar running down, and once
/// the clip is long enough a Done the guest may tap to stop early.
/// </summary>
public sealed class RecordingBox : IStudioSmartBox
{
    /// <summary>
    /// Without smart state the box is an empty element that ignores touches.
    /// </summary>
    public FrameworkElement Create(StudioSmartBoxContext context) =>
        context.Smart is { } smart
            ? new RecordingControl(context, smart)
            : new FrameworkElement { IsHitTestVisible = false };
}

internal sealed class RecordingControl : FrameworkElement, IDisposable
{
    private readonly GuestSmartState _smart;
    private readonly GuestScreenViewModel? _host;
    private readonly Brush _track;
    private readonly Brush _bar;
    private readonly Brush _text;
    /// <summary>
    /// This is the face last drawn, compared on each frame to decide whether to redraw.
    /// </summary>
    private RecordingFace _shown;
    /// <summary>
    /// It is true while OnRendering is subscribed to the composition rendering event.
    /// </summary>
    private bool _animating;
    private bool _disposed;

    public RecordingControl(StudioSmartBoxContext context, GuestSmartState smart)
    {
        _smart = smart;
        _host = context.Host;
        _track = SmartText.Brush(context.Colors.Dark, 0.6);
        _bar = SmartText.Brush(context.Colors.Main, 1);
        _text = SmartText.Brush(context.Colors.Text, 1);
        _smart.PropertyChanged += OnSmartChanged;
        MouseLeftButtonUp += OnTapUp;
        Update();
    }

    /// <summary>What shows at this instant: nothing unless the camera is filming.</summary>
    internal RecordingFace Face => _smart.Shooting is { Engine: { Activity: CaptureActivity.Recording, Until: { } until } engine } shooting
        ? RecordingFace.At(_smart.Clock.GetUtcNow(), until, shooting.RecordingLength, engine.DoneFrom)
        : RecordingFace.None;

    /// <summary>
    /// Dispose can be called more than once. Later calls do nothing.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _smart.PropertyChanged -= OnSmartChanged;
        Animate(false);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        // The face is stored as it is drawn, so the frame check compares against exactly what is
        // on screen.
        var face = _shown = Face;
        var size = RenderSize;
        // Nothing is drawn when no recording face applies or the box has no size.
        if (face.Seconds is null || size.Width <= 0 || size.Height <= 0) return;
        // A transparent fill makes the whole box the Done's touch area.
        drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(size));
        // The bar takes the bottom 12% of the box. With a height of 200 it is 24 high at y 176,
        // with rounded ends of radius 12.
        var barHeight = size.Height * 0.12;
        var bar = new Rect(0, size.Height - barHeight, size.Width, barHeight);
        drawingContext.DrawRoundedRectangle(_track, null, bar, barHeight / 2, barHeight / 2);
        // The bar is filled to the fraction Left of the width. With a width of 500 and Left at
        // 0.4, it fills 200.
        drawingContext.DrawRoundedRectangle(_bar, null, bar with { Width = size.Width * face.Left }, barHeight / 2, barHeight / 2);
        var line = face.Done ? _smart.Copy.ButtonLabel("stop_recording") : $"{_smart.Copy.Recording} {face.TimeLeft}";
        // The text is centered in the space above the bar, at most half the box height tall and
        // 96% of its width wide.
        SmartText.Draw(drawingContext, line, new Point(size.Width / 2, (size.Height - barHeight) / 2), size.Height * 0.5, size.Width * 0.96, _text);
    }

    private void OnTapUp(object sender, MouseButtonEventArgs e)
    {
        // A tap only acts while Done shows. It is then marked handled.
        if (_disposed || !Face.Done) return;
        e.Handled = true;
        _host?.ActCommand.Execute("stop_recording");
    }

    private void OnSmartChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only changes to Shooting affect what is drawn.
        if (e.PropertyName == nameof(GuestSmartState.Shooting)) Update();
    }

    private void Update()
    {
        InvalidateVisual();
        // The per-frame check runs only while the engine records.
        Animate(_smart.Shooting.Engine.Activity == CaptureActivity.Recording);
    }

    private void Animate(bool on)
    {
        // After disposal the check is never turned back on.
        on &= !_disposed;
        // The same state twice is ignored, so OnRendering is never subscribed twice.
        if (on == _animating) return;
        _animating = on;
        if (on) CompositionTarget.Rendering += OnRendering;
        else CompositionTarget.Rendering -= OnRendering;
    }

    private void OnRendering(object? sender, EventArgs e)
    {
        var face = Face;
        // The 0.002 tolerance means the bar is redrawn only after it moves by more than 0.2% of
        // the width, not on every frame.
        if (face.Seconds != _shown.Seconds || face.Done != _shown.Done || Math.Abs(face.Left - _shown.Left) > 0.002) InvalidateVisual();
    }
}
