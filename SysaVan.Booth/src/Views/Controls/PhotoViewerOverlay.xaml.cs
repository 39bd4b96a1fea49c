using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SysaVan.Booth.ViewModels;

namespace SysaVan.Booth.Views.Controls
{
    /// <summary>
    /// Code-behind for the photo-viewer overlay.
    ///
    /// While the overlay is visible, <see cref="OnWindowPreviewKeyDown"/> routes
    /// the Left/Right keys of the hosting window to previous/next. The window is
    /// looked up when the overlay becomes visible and unhooked when it hides or
    /// unloads, so the overlay holds no reference keeping a closed window alive.
    ///
    /// Two views:
    /// - Fit — the whole image scaled into the card.
    /// - Full size — the image inside a scroll viewer that can be panned by
    ///   dragging; a click without a drag toggles back.
    /// </summary>
    public partial class PhotoViewerOverlay : UserControl
    {
        // A mouse drag shorter than this stays a click (a click has a little jitter).
        private const double DragSlop = 4;

        /// <summary>
        /// Held only while the overlay is visible; null otherwise, so Unhook is a no-op when
        /// nothing is attached.
        /// </summary>
        private Window _window;
        private PhotoViewerViewModel _viewer;

        // The zoom point (0..1 across the photo) to land on once zoom engages.
        // It is applied once the zoomed content has laid out (OnZoomScrollChanged).
        private Point? _zoomAt;

        // Drag-to-pan state: where the drag began (in the scroll viewer), the offsets
        // then, whether a press is in progress, and whether it has moved yet.
        private Point _dragStart;
        private double _startHorizontal;
        private double _startVertical;
        private bool _dragging;
        private bool _moved;

        public PhotoViewerOverlay()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
            Unloaded += (_, _) => Unhook();
        }

        /// <summary>
        /// Moves the PropertyChanged subscription to the new view model so the old one no longer
        /// raises into this overlay.
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (_viewer is not null)
                _viewer.PropertyChanged -= OnViewerPropertyChanged;

            _viewer = e.NewValue as PhotoViewerViewModel;

            if (_viewer is not null)
                _viewer.PropertyChanged += OnViewerPropertyChanged;
        }

        // When zoom engages without a pending point, land at the center.
        private void OnViewerPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A point set by a click on the fitted photo is kept; only a zoom that arrives without
            // one gets the center.
            if (e.PropertyName == nameof(PhotoViewerViewModel.IsZoomed)
                && _viewer is { IsZoomed: true })
                _zoomAt ??= new Point(0.5, 0.5);
        }

        // The overlay covers the whole window, so watch keys while visible.
        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
            {
                // Pass the display DPI on to the viewer.
                if (_viewer is not null)
                    _viewer.DpiScale = VisualTreeHelper.GetDpi(this).DpiScaleX;

                // Unhooking first keeps a second visible transition from adding the key handler
                // twice to the same window.
                Unhook(); // guard a double attach
                _window = Window.GetWindow(this);

                if (_window is not null)
                    _window.PreviewKeyDown += OnWindowPreviewKeyDown;
            }
            else
            {
                Unhook();
                // A landing point left over from a hidden overlay would otherwise be applied on
                // the next zoom.
                _zoomAt = null;
            }
        }

        private void Unhook()
        {
            if (_window is not null)
            {
                _window.PreviewKeyDown -= OnWindowPreviewKeyDown;
                _window = null;
            }
        }

        private void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Keys are ignored unless the viewer reports it is open, even while the handler is
            // attached.
            if (_viewer is null || !_viewer.IsOpen)
                return;

            var command = e.Key switch
            {
                Key.Left => _viewer.PreviousCommand,
                Key.Right => _viewer.NextCommand,
                _ => null,
            };

            if (command is null)
                return;

            if (command.CanExecute(null))
                command.Execute(null);

            // The arrow key is marked handled even when the command cannot run, so it never moves
            // focus or scrolls elsewhere.
            e.Handled = true;
        }

        // Fit: return to the fit view when zoomed.
        private void OnFitClick(object sender, RoutedEventArgs e)
        {
            if (_viewer is { IsZoomed: true })
                _viewer.ToggleZoomCommand.Execute(null);
        }

        // Full size: zoom in, landing at the center.
        private void OnFullClick(object sender, RoutedEventArgs e)
        {
            if (_viewer is { IsZoomed: false })
                _viewer.ToggleZoomCommand.Execute(null);
        }

        // A click on the fitted photo zooms in on the clicked point.
        private void OnFitPhotoClick(object sender, MouseButtonEventArgs e)
        {
            // Zero size means the photo has not laid out yet, and dividing by it would give NaN or
            // infinity.
            if (_viewer is null || FitPhoto.ActualWidth <= 0 || FitPhoto.ActualHeight <= 0)
                return;

            var position = e.GetPosition(FitPhoto);
            // Stored as a fraction so it maps onto the full-size extent; a click at 300,200 on a
            // 600x400 photo gives 0.5,0.5.
            _zoomAt = new Point(
                Math.Clamp(position.X / FitPhoto.ActualWidth, 0, 1),
                Math.Clamp(position.Y / FitPhoto.ActualHeight, 0, 1));
            _viewer.ToggleZoomCommand.Execute(null);
            e.Handled = true;
        }

        // Once the zoomed content has a size larger than the viewport (or the full
        // image is present), scroll to the pending landing point and clear it.
        private void OnZoomScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Runs on every scroll change but acts only while a landing point is pending.
            if (_zoomAt is not { } point
                || ZoomScroller.ExtentWidth <= 0
                || ZoomScroller.ViewportWidth <= 0)
                return;

            // Before the zoomed image lays out, the extent can still equal the viewport, and
            // scrolling then would be lost.
            bool contentSized = ZoomScroller.ExtentWidth > ZoomScroller.ViewportWidth
                                || ZoomScroller.ExtentHeight > ZoomScroller.ViewportHeight
                                || _viewer?.FullImage is not null;
            if (!contentSized)
                return;

            // Cleared before scrolling because the scroll calls raise ScrollChanged again.
            _zoomAt = null;
            // Centers the point in the viewport: with extent 2000, viewport 800 and X 0.5, the
            // offset is 600. Offsets outside the range are clamped by the scroll viewer.
            ZoomScroller.ScrollToHorizontalOffset(point.X * ZoomScroller.ExtentWidth
                                                  - ZoomScroller.ViewportWidth / 2);
            ZoomScroller.ScrollToVerticalOffset(point.Y * ZoomScroller.ExtentHeight
                                                - ZoomScroller.ViewportHeight / 2);
        }

        private void OnZoomMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (IsOnScrollBar(e.OriginalSource as DependencyObject))
                return; // let the scroll bars handle their own drags.

            _dragStart = e.GetPosition(ZoomScroller);
            _startHorizontal = ZoomScroller.HorizontalOffset;
            _startVertical = ZoomScroller.VerticalOffset;
            _dragging = true;
            _moved = false;
            // Capture keeps move and up events coming when the pointer leaves the scroll viewer
            // mid-drag.
            ZoomScroller.CaptureMouse();
            e.Handled = true;
        }

        // A press without movement stays a click (handled on release).
        private void OnZoomMouseMove(object sender, MouseEventArgs e)
        {
            if (!_dragging)
                return;

            var delta = e.GetPosition(ZoomScroller) - _dragStart;
            // Once past the slop the drag stays a drag, even if the pointer returns near the
            // start.
            if (!_moved && Math.Abs(delta.X) < DragSlop && Math.Abs(delta.Y) < DragSlop)
                return;

            _moved = true;
            // Subtracting the delta moves the image with the pointer: dragging right by 50 lowers
            // the offset by 50.
            ZoomScroller.ScrollToHorizontalOffset(_startHorizontal - delta.X);
            ZoomScroller.ScrollToVerticalOffset(_startVertical - delta.Y);
        }

        private void OnZoomMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!_dragging)
                return;

            _dragging = false;
            ZoomScroller.ReleaseMouseCapture();

            // A press released without passing the slop counts as a click and returns to the fit
            // view.
            if (!_moved)
                _viewer?.ToggleZoomCommand.Execute(null); // a click (no drag-pan) toggles.

            e.Handled = true;
        }

        private static bool IsOnScrollBar(DependencyObject element)
        {
            // Content elements such as Run are not Visuals, so the logical parent is used to keep
            // climbing.
            for (var current = element; current is not null;
                 current = current is Visual
                     ? VisualTreeHelper.GetParent(current)
                     : LogicalTreeHelper.GetParent(current))
            {
                if (current is System.Windows.Controls.Primitives.ScrollBar)
                    return true;
            }
            return false;
        }
    }
}
