/*
 * Draws the camera check: a live-view frame fitted into the element, with an optional
 * rule-of-thirds grid and a navigator box marking the zoomed spot, or a test still in its place.
 * Left-button drags and taps become spot moves on the view model. OnCheckChanged keeps weak
 * property-changed subscriptions on the current view model and its live view, so changes repaint.
 * OnRender rebuilds the frame and navigator rectangles, and the mouse handlers read them to turn
 * pixel motion into fractions. A press captures the mouse, moving past TapSlop makes it a drag,
 * and the release decides whether it was a tap; a pan offset for a full-size still resets when the
 * still or its size mode changes.
 */
using System;
using System.ComponentModel;

using SysaVan.Booth.ViewModels.Capture;

using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SysaVan.Booth.Views.Capture
{
    public sealed class CameraCheckPicture : FrameworkElement
    {
        public static readonly DependencyProperty CheckProperty =
            DependencyProperty.Register(
                nameof(Check), typeof(CameraCheckViewModel), typeof(CameraCheckPicture),
                new PropertyMetadata(null, OnCheckChanged));

        /// <summary>
        /// Pens and brushes are frozen once, so these static instances can be shared by every
        /// picture without change tracking.
        /// </summary>
        private static readonly Pen _gridPen = Frozen(new Pen(new SolidColorBrush(
            Color.FromArgb(128, 255, 255, 255)), 1));
        private static readonly Pen _spotPen = Frozen(new Pen(new SolidColorBrush(
            Color.FromRgb(0x00, 0xD4, 0xAA)), 2));
        private static readonly Pen _navigatorPen = Frozen(new Pen(Brushes.White, 1.5));
        private static readonly Brush _navigatorBack = Frozen(new SolidColorBrush(
            Color.FromArgb(179, 15, 12, 36)));
        private static readonly Brush _spotFill = Frozen(new SolidColorBrush(
            Color.FromArgb(153, 0x00, 0xD4, 0xAA)));

        /// <summary>
        /// Distance in device-independent units a press may drift and still count as a tap; the
        /// first move at or beyond it turns the gesture into a drag for the rest of the press.
        /// </summary>
        internal const double TapSlop = 8;

        private CameraCheckViewModel? _check;
        private Point? _pressedAt;
        private Point _lastAt;
        private bool _dragged;
        /// <summary>
        /// _frame and _navigator are rebuilt on every render and stay null when nothing of that
        /// kind was drawn; the mouse handlers use them for scaling and hit tests.
        /// </summary>
        private Rect? _frame;
        private Rect? _navigator;
        /// <summary>
        /// Offset of a full-size still from its centred place; DrawTestPhoto clamps it on each
        /// draw.
        /// </summary>
        private Vector _pan;

        public CameraCheckPicture()
        {
            Focusable = false;
            ClipToBounds = true;
        }

        public CameraCheckViewModel? Check
        {
            get => (CameraCheckViewModel?)GetValue(CheckProperty);
            set => SetValue(CheckProperty, value);
        }

        internal Rect? FrameRect => _frame;

        internal Rect? NavigatorBox => _navigator;

        /// <summary>
        /// Largest rectangle of the given aspect that fits, centred: aspect 1.5 in 600 by 300 gives
        /// width min(600, 450) = 450, height 300, at (75, 0).
        /// </summary>
        internal static Rect Fit(double aspect, Size size)
        {
            // A non-positive aspect or an empty size falls back to the whole area.
            if (aspect <= 0 || size.Width <= 0 || size.Height <= 0)
            {
                return new Rect(size);
            }

            double width = Math.Min(size.Width, size.Height * aspect);
            double height = width / aspect;

            return new Rect(
                (size.Width - width) / 2, (size.Height - height) / 2, width, height);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            ArgumentNullException.ThrowIfNull(drawingContext);

            var all = new Rect(RenderSize);
            // A transparent fill over the whole area makes the element hit-testable everywhere, so
            // presses register even where no frame is drawn.
            drawingContext.DrawRectangle(Brushes.Transparent, null, all);

            // Cleared first so every early return below leaves no stale rectangles for the mouse
            // handlers.
            _frame = null;
            _navigator = null;

            CameraCheckViewModel? check = _check;
            if (check is null)
            {
                return;
            }

            // A still takes the place of the feed.
            if (check.TestPhoto is { } still)
            {
                DrawTestPhoto(drawingContext, check, still, all);
                return;
            }

            // The video is a sibling MediaElement; nothing is painted under it.
            if (check.ShowsTestVideo)
            {
                return;
            }

            // Nothing is drawn while disconnected or until a frame with a real pixel size has
            // arrived.
            if (!check.IsConnected || check.CameraSettings.LiveView.Frame is not { PixelWidth: > 0, PixelHeight: > 0 } frame)
            {
                return;
            }

            double aspect = (double)frame.PixelWidth / frame.PixelHeight;
            Rect fitted = Fit(aspect, RenderSize);
            _frame = fitted;

            drawingContext.DrawImage(frame, fitted);

            if (check.ShowsGrid)
            {
                // Steps 1 and 2 give two vertical and two horizontal lines at the thirds of the
                // fitted frame.
                for (int step = 1; step < 3; step++)
                {
                    double x = fitted.X + fitted.Width * step / 3;
                    double y = fitted.Y + fitted.Height * step / 3;

                    drawingContext.DrawLine(_gridPen, new Point(x, fitted.Top), new Point(x, fitted.Bottom));
                    drawingContext.DrawLine(_gridPen, new Point(fitted.Left, y), new Point(fitted.Right, y));
                }
            }

            if (!check.ShowNavigator || check.NavigatorRect is not { } spot)
            {
                return;
            }

            // The box is 22% of the frame width, kept between 120 and 240, with the frame's
            // aspect, inset 16 from the frame's bottom-right corner: a 1000-wide frame at aspect
            // 1.5 gives a 220 by about 146.7 box.
            double width = Math.Clamp(fitted.Width * 0.22, 120, 240);
            var box = new Rect(fitted.Right - width - 16, fitted.Bottom - width / aspect - 16, width, width / aspect);

            _navigator = box;

            drawingContext.DrawRectangle(_navigatorBack, _navigatorPen, box);
            // The spot is held in fractions of the frame and is scaled into the box: a spot at X
            // 0.25 in a 220-wide box starts 55 units from its left edge.
            drawingContext.DrawRectangle(_spotFill, _spotPen, new Rect(
                box.X + spot.X * box.Width,
                box.Y + spot.Y * box.Height,
                spot.Width * box.Width,
                spot.Height * box.Height));
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            ArgumentNullException.ThrowIfNull(e);

            if (_check is null)
            {
                return;
            }

            // Start and last position both begin at the press; capturing the mouse keeps moves and
            // the release arriving here even outside the element.
            _pressedAt = _lastAt = e.GetPosition(this);
            _dragged = false;
            CaptureMouse();
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            ArgumentNullException.ThrowIfNull(e);

            if (_pressedAt is not { } pressed || _check is not { } check)
            {
                return;
            }

            var at = e.GetPosition(this);

            // Until the pointer leaves the slop circle around the press, nothing moves and the
            // gesture can still end as a tap.
            if (!_dragged && (at - pressed).Length < TapSlop)
            {
                return;
            }

            _dragged = true;
            // Only the motion since the previous move is applied, so each move adds an increment.
            Vector step = at - _lastAt;
            _lastAt = at;

            // a still is panned only when it is shown at full size
            if (check.TestPhoto is not null)
            {
                if (check.TestPhotoAtFullSize)
                {
                    _pan += step;
                    InvalidateVisual();
                }

                return;
            }

            if (check.IsZoomed && _frame is { Width: > 0, Height: > 0 } frame)
            {
                // Pixel motion becomes a fraction of the fitted frame: dragging 100 units across a
                // 1000-wide frame moves the spot by 0.1.
                check.MoveSpotBy(step.X / frame.Width, step.Y / frame.Height);
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            ArgumentNullException.ThrowIfNull(e);

            // Read before _pressedAt is cleared; a release with no matching press is never a tap.
            bool tapped = _pressedAt is not null && !_dragged;
            _pressedAt = null;

            if (IsMouseCaptured)
            {
                ReleaseMouseCapture();
            }

            // A tap over a still does nothing.
            if (!tapped || _check is not { TestPhoto: null } check)
            {
                return;
            }

            e.Handled = true;

            Point at = e.GetPosition(this);

            // a tap inside the navigator moves the zoomed spot there
            if (check.IsZoomed && _navigator is { } box && box.Contains(at))
            {
                // The tap position inside the box becomes fractions: 110 units into a 220-wide box
                // gives 0.5.
                check.MoveSpotTo((at.X - box.X) / box.Width, (at.Y - box.Y) / box.Height);
            }
        }

        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            // Losing capture abandons the gesture, so later moves are ignored and the release is
            // not taken as a tap.
            _pressedAt = null;
        }

        private static T Frozen<T>(T freezable)
            where T : Freezable
        {
            freezable.Freeze();
            return freezable;
        }

        private static void OnCheckChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var picture = (CameraCheckPicture)d;

            if (picture._check is { } old)
            {
                // string.Empty listens to every property of the view model, while the live view is
                // listened to only for Frame.
                PropertyChangedEventManager.RemoveHandler(old, picture.OnCheckPropertyChanged, string.Empty);
                PropertyChangedEventManager.RemoveHandler(old.CameraSettings.LiveView, picture.OnLiveViewChanged, "Frame");
            }

            picture._check = e.NewValue as CameraCheckViewModel;

            if (picture._check is { } next)
            {
                PropertyChangedEventManager.AddHandler(next, picture.OnCheckPropertyChanged, string.Empty);
                PropertyChangedEventManager.AddHandler(next.CameraSettings.LiveView, picture.OnLiveViewChanged, "Frame");
            }

            picture.InvalidateVisual();
        }

        private void OnCheckPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A new still, or a new size, starts centred.
            if (e.PropertyName is nameof(CameraCheckViewModel.TestPhoto)
                                or nameof(CameraCheckViewModel.TestPhotoAtFullSize))
            {
                _pan = default;
            }

            InvalidateVisual();
        }

        private void OnLiveViewChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            InvalidateVisual();
        }

        // Fitted, the still is drawn like the feed. At full size it keeps its own pixel
        // scale, centred, and the pan is clamped so it never leaves the area it covers.
        private void DrawTestPhoto(DrawingContext drawingContext, CameraCheckViewModel check, BitmapSource fitted, Rect all)
        {
            if (!check.TestPhotoAtFullSize)
            {
                drawingContext.DrawImage(fitted, Fit((double)fitted.PixelWidth / fitted.PixelHeight, RenderSize));
                return;
            }

            // The full-size bitmap is used when the view model has one, otherwise the fitted one.
            BitmapSource full = check.TestPhotoFullSize ?? fitted;

            DpiScale dpi = VisualTreeHelper.GetDpi(this);

            // Dividing pixel size by the DPI scale draws one image pixel per device pixel.
            var photo = new Size(full.PixelWidth / dpi.DpiScaleX, full.PixelHeight / dpi.DpiScaleY);

            // Pan limit is half the overhang on each axis: a 2000 by 1500 photo in an 800 by 600
            // area allows X within ±600, and with X at 600 the left edge sits at -600 + 600 = 0; a
            // photo smaller than the area gets a limit of 0 and stays centred.
            double limitX = Math.Max(0, (photo.Width - all.Width) / 2);
            double limitY = Math.Max(0, (photo.Height - all.Height) / 2);

            _pan = new Vector(
                Math.Clamp(_pan.X, -limitX, limitX),
                Math.Clamp(_pan.Y, -limitY, limitY));

            var at = new Point((all.Width - photo.Width) / 2 + _pan.X, (all.Height - photo.Height) / 2 + _pan.Y);

            drawingContext.DrawImage(full, new Rect(at, photo));
        }
    }
}
