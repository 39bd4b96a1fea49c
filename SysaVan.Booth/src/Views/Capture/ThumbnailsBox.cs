using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SysaVan.Booth.Services.Capture.Kiosk;
using SysaVan.Booth.Services.Capture.Session;
using SysaVan.Booth.ViewModels.Capture;

namespace SysaVan.Booth.Views.Capture;

/// <summary>
/// The studio's thumbnail gallery: one slot per photo the session takes, laid out over
/// the element's marked area. Each slot shows its shot's working copy over the studio's
/// faint dark, and the shot being counted down, taken or reconnected to is outlined.
/// While the session films the gallery is collapsed. When retaking a single shot is
/// allowed, a tap on a slot asks the running screen to retake that shot.
/// </summary>
public sealed class ThumbnailsBox : IStudioSmartBox
{
    public FrameworkElement Create(StudioSmartBoxContext context)
    {
        var state = context.Smart;
        if (state is null) return StudioSmartBoxes.Placeholder(context.Colors);
        return new ThumbnailsControl(context, state);
    }
}

/// <summary>The box that draws the shots on file while the running state changes.</summary>
internal sealed class ThumbnailsControl : Panel, IDisposable
{
    /// <summary>How strongly the studio's dark shows behind a slot.</summary>
    private const double EmptyOpacity = 0.5;

    /// <summary>
    /// The outline's width as a share of the slot's shorter side, clamped so neither a
    /// tiny slot runs to hairlines nor a huge one to slabs.
    /// </summary>
    private const double OutlineShare = 0.03;

    private readonly GuestSmartState _smart;
    private readonly GuestScreenViewModel? _host;
    private readonly Brush _empty;
    private readonly Brush _outline;
    private readonly List<Slot> _slots = [];
    private double _aspect = 1d;
    private bool _disposed;

    public ThumbnailsControl(StudioSmartBoxContext context, GuestSmartState smart)
    {
        _smart = smart;
        _host = context.Host;
        _empty = SmartText.Brush(context.Colors.Dark, EmptyOpacity);
        _outline = SmartText.Brush(context.Colors.Main, 1d);
        _smart.PropertyChanged += OnSmartChanged;
        Update();
    }

    /// <summary>
    /// What is in each slot right now, by shot - for tests, which cannot ask pixels
    /// what they are.
    /// </summary>
    internal IReadOnlyList<(int Shot, string? Path)> Slots =>
        [.. _slots.Select(slot => (slot.Shot, slot.Path))];

    /// <summary>The slot's frame - for tests, which measure where each slot lands.</summary>
    internal FrameworkElement SlotOf(int shot) => _slots[shot - 1].Frame;

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _smart.PropertyChanged -= OnSmartChanged;
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        foreach (UIElement child in Children) child.Measure(availableSize);
        // Reporting no desired size leaves the whole area to the parent; the slots are laid out in
        // arrange.
        return default;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var scale = VisualTreeHelper.GetDpi(this);
        // Slots are computed in device pixels and converted back, so at 150% a 400-wide box is
        // laid out as 600 pixels.
        var rects = ScreenLayout.Slots(new ScreenRect(0d, 0d,
            finalSize.Width * scale.DpiScaleX, finalSize.Height * scale.DpiScaleY), _slots.Count, _aspect);
        for (var i = 0; i < _slots.Count; i++)
        {
            // A slot the layout gave no rectangle is arranged at zero size, which hides it.
            var rect = rects.Count > i ? rects[i] : default;
            _slots[i].Frame.Arrange(new Rect(
                rect.X / scale.DpiScaleX, rect.Y / scale.DpiScaleY,
                rect.Width / scale.DpiScaleX, rect.Height / scale.DpiScaleY));
        }
        return finalSize;
    }

    private void OnSmartChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(GuestSmartState.Shooting)) Update();
    }

    private void Update()
    {
        var shooting = _smart.Shooting;
        var engine = shooting.Engine;
        var aspect = shooting.WindowAspect(shooting.NextShot) ?? 1d;
        // the grid covers every shot the session takes, and any photo on file beyond that
        var shots = Math.Max(shooting.Shots, engine.Photos.Keys.DefaultIfEmpty(0).Max());
        // Slots are rebuilt only when their count or aspect changes, so ordinary updates keep the
        // loaded photos.
        if (shots != _slots.Count || aspect != _aspect)
        {
            _aspect = aspect;
            Children.Clear();
            _slots.Clear();
            for (var shot = 1; shot <= shots; shot++)
            {
                var slot = new Slot(shot, _empty, _outline);
                slot.Frame.MouseLeftButtonUp += OnSlotUp;
                _slots.Add(slot);
                Children.Add(slot.Frame);
            }
            InvalidateArrange();
        }

        // only while a shot is counted down, taken or reconnected to is it outlined
        var shot_in_hand = engine.Activity is CaptureActivity.Countdown or CaptureActivity.Shot or CaptureActivity.Reconnecting
            ? engine.Shot
            : null;
        foreach (var slot in _slots)
        {
            Show(slot, engine.Photos.GetValueOrDefault(slot.Shot));
            slot.Outline.Visibility = slot.Shot == shot_in_hand ? Visibility.Visible : Visibility.Collapsed;
        }
        Visibility = shooting.Films ? Visibility.Collapsed : Visibility.Visible;
        // Taps reach the slots only when single retakes are allowed and the session is not
        // filming.
        IsHitTestVisible = shooting.CanRetakeOne && !shooting.Films;
    }

    private void Show(Slot slot, string? path)
    {
        // The same path, compared without case, is not reloaded.
        if (string.Equals(path, slot.Path, StringComparison.OrdinalIgnoreCase)) return;
        slot.Path = path;
        // The old photo is cleared first so a slot never shows the previous shot while the next
        // one loads.
        slot.Photo.ImageSource = null;
        if (path is null) return;
        var load = _smart.Photos.Load(path, GuestPhotos.Small, _smart.Shooting.Look);
        if (load.IsCompleted)
        {
            Shown(slot, path, load);
            return;
        }
        // the photo has not come back from the working copies yet: the slot stays empty
        // until it has
        _ = load.ContinueWith(
            done => Dispatcher.InvokeAsync(() => Shown(slot, path, done)),
            CancellationToken.None,
            TaskContinuationOptions.None,
            TaskScheduler.Default);
    }

    private void Shown(Slot slot, string path, Task<BitmapSource> load)
    {
        // a later update may have asked for a newer photo: then this one is history
        if (!_disposed && string.Equals(path, slot.Path, StringComparison.OrdinalIgnoreCase)
            && load.IsCompletedSuccessfully)
        {
            slot.Photo.ImageSource = load.Result;
        }
    }

    /// <summary>A tap on a slot asks to retake that slot's shot.</summary>
    private void OnSlotUp(object? sender, MouseButtonEventArgs e)
    {
        // Permission is checked again at tap time, since it can change after the hit-test setting
        // was applied.
        if (_disposed || !_smart.Shooting.CanRetakeOne || sender is not FrameworkElement { Tag: int shot }) return;
        e.Handled = true;
        _host?.RetakeOne(shot);
    }

    /// <summary>One slot of the gallery: its number's photo and whether it is in hand.</summary>
    private sealed class Slot
    {
        /// <param name="empty">The box's own dark behind the slots</param>
        /// <param name="outline">The main colour, for the shot that is current</param>
        public Slot(int shot, Brush empty, Brush outline)
        {
            Shot = shot;
            Photo = new ImageBrush { Stretch = Stretch.UniformToFill };
            Picture = new System.Windows.Shapes.Rectangle { Fill = Photo };
            Outline = new SlotOutline(outline) { Visibility = Visibility.Collapsed };
            // The slot's number rides in Tag; the tap handler reads the shot from it.
            Frame = new Grid { Tag = shot, Background = empty, ClipToBounds = true };
            Frame.Children.Add(Picture);
            Frame.Children.Add(Outline);
        }

        public int Shot { get; }

        public ImageBrush Photo { get; }

        public System.Windows.Shapes.Rectangle Picture { get; }

        /// <summary>The current shot's frame - Visible for the shot in hand, Collapsed otherwise.</summary>
        public SlotOutline Outline { get; }

        /// <summary>The frame the arrange lays out; its background is the box's dark showing where nothing has been taken.</summary>
        public Grid Frame { get; }

        /// <summary>The working copy shown, or null - remembered to deduplicate loads.</summary>
        public string? Path { get; set; }
    }

    /// <summary>
    /// A shot's frame, drawn as its own element on top of its photo, with the stroke
    /// kept wholly inside the slot's edges.
    /// </summary>
    private sealed class SlotOutline : FrameworkElement
    {
        private Brush _brush;

        public SlotOutline(Brush brush)
        {
            _brush = brush;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            var size = RenderSize;
            // The stroke is 3% of the shorter side, kept between 2 and 6: a 100-wide slot gets 3,
            // a 50-wide slot 2, a 400-wide slot 6.
            var stroke = Math.Clamp(OutlineShare * Math.Min(size.Width, size.Height), 2d, 6d);
            // A slot no larger than its stroke draws no outline at all.
            if (size.Width <= stroke || size.Height <= stroke) return;
            // Inset by half a stroke, so the centred pen stays within the slot and is not clipped.
            drawingContext.DrawRectangle(null, new Pen(_brush, stroke),
                new Rect(stroke / 2d, stroke / 2d, size.Width - stroke, size.Height - stroke));
        }
    }
}
