/*
 * Shows the guest's live-view frame inside a window whose aspect follows the next shot's window
 * aspect, or the frame's own aspect when uncropped, with a message instead of the picture while
 * waiting or before any frame. Follow picks the GuestSmartState to watch: the bound Smart, but
 * only while visible or forced on by ShownForTests. It swaps property-changed handlers and the
 * token from LiveView.Watch from the old state to the new one, then calls Update. Update pushes
 * the frame, mirror transform, aspect and message into the child elements and asks for a new
 * arrange only when the aspect changes; ArrangeOverride then places the window computed by Window.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

using SysaVan.Booth.Services.Capture.Kiosk;
using SysaVan.Booth.ViewModels.Capture;

namespace SysaVan.Booth.Views.Capture
{
    // The guest's live view, cropped to the next shot's window or shown uncropped.
    public sealed class CameraViewPicture : Panel
    {
        public static readonly DependencyProperty SmartProperty =
            DependencyProperty.Register(
                nameof(Smart), typeof(GuestSmartState), typeof(CameraViewPicture),
                new PropertyMetadata(null, OnSmartChanged));

        /// <summary>
        /// Uncropped, Waiting and WaitingText only change how things look, so they go straight to
        /// Update without choosing the watched state again.
        /// </summary>
        public static readonly DependencyProperty UncroppedProperty =
            DependencyProperty.Register(
                nameof(Uncropped), typeof(bool), typeof(CameraViewPicture),
                new PropertyMetadata(false, OnLookChanged));

        public static readonly DependencyProperty WaitingProperty =
            DependencyProperty.Register(
                nameof(Waiting), typeof(bool), typeof(CameraViewPicture),
                new PropertyMetadata(false, OnLookChanged));

        public static readonly DependencyProperty WaitingTextProperty =
            DependencyProperty.Register(
                nameof(WaitingText), typeof(string), typeof(CameraViewPicture),
                new PropertyMetadata(string.Empty, OnLookChanged));

        /// <summary>
        /// Horizontal flip about the centre of the brush, frozen so one static instance serves
        /// every panel.
        /// </summary>
        private static readonly ScaleTransform _mirror = Mirror();

        private readonly Grid _window;
        private readonly Rectangle _live;
        private readonly ImageBrush _frame;
        private readonly TextBlock _message;

        private GuestSmartState? _watched;
        /// <summary>
        /// Token returned by LiveView.Watch, held while a state is watched and disposed as soon as
        /// it stops being watched.
        /// </summary>
        private IDisposable? _watch;
        private double? _aspect;

        // null: the live view is watched while this is visible; a test can force it
        // on or off.
        private bool? _shownForTests;

        public CameraViewPicture()
        {
            // Not hit-testable, so input goes to whatever lies beneath the panel.
            IsHitTestVisible = false;

            // UniformToFill fills the window and crops the frame wherever its aspect differs from
            // the window's.
            _frame = new ImageBrush { Stretch = Stretch.UniformToFill };
            _live = new Rectangle { Fill = _frame };

            _message = new TextBlock
            {
                FontSize = 40,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(24),
                Visibility = Visibility.Collapsed,
            };

            // Theme brushes are picked up by resource reference.
            _message.SetResourceReference(TextBlock.ForegroundProperty, "Guest.Text");

            _window = new Grid { ClipToBounds = true };
            _window.SetResourceReference(Panel.BackgroundProperty, "Guest.Card");

            _window.Children.Add(_live);
            _window.Children.Add(_message);

            Children.Add(_window);

            // Hiding the panel drops the watch, and showing it takes the watch up again.
            IsVisibleChanged += (_, _) => Follow();
        }

        public GuestSmartState? Smart
        {
            get => (GuestSmartState?)GetValue(SmartProperty);
            set => SetValue(SmartProperty, value);
        }

        public bool Uncropped
        {
            get => (bool)GetValue(UncroppedProperty);
            set => SetValue(UncroppedProperty, value);
        }

        public bool Waiting
        {
            get => (bool)GetValue(WaitingProperty);
            set => SetValue(WaitingProperty, value);
        }

        public string WaitingText
        {
            get => (string)GetValue(WaitingTextProperty);
            set => SetValue(WaitingTextProperty, value);
        }

        internal bool ShowsLive => _live.Visibility == Visibility.Visible;
        internal string? Message => _message.Visibility == Visibility.Visible ? _message.Text : null;
        internal double? Aspect => _aspect;
        internal bool IsWatching => _watch is not null;

        internal bool? ShownForTests
        {
            get => _shownForTests;
            set
            {
                _shownForTests = value;
                Follow();
            }
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            _window.Measure(availableSize);
            // Reports no desired size of its own; the window's size and place are set in
            // ArrangeOverride.
            return default;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            _window.Arrange(Window(finalSize));
            return finalSize;
        }

        private static ScaleTransform Mirror()
        {
            var transform = new ScaleTransform(-1, 1, 0.5, 0.5);
            transform.Freeze();
            return transform;
        }

        private static void OnSmartChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
            => ((CameraViewPicture)d).Follow();

        private static void OnLookChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
            => ((CameraViewPicture)d).Update();

        private void Follow()
        {
            // The test override, when set, wins over IsVisible; a panel that is not shown watches
            // nothing.
            GuestSmartState? now = (ShownForTests ?? IsVisible) ? Smart : null;

            // Same state as before: no resubscription, only a refresh.
            if (ReferenceEquals(now, _watched))
            {
                Update();
                return;
            }

            if (_watched is not null)
            {
                _watched.PropertyChanged -= OnSmartPropertyChanged;
                _watched.LiveView.PropertyChanged -= OnFrameChanged;

                _watch?.Dispose();
                _watch = null;
            }

            _watched = now;

            if (now is not null)
            {
                now.PropertyChanged += OnSmartPropertyChanged;
                now.LiveView.PropertyChanged += OnFrameChanged;

                // Watching starts only after the handlers are attached, and the token is kept for
                // disposal when the watched state changes.
                _watch = now.LiveView.Watch();
            }

            Update();
        }

        private void OnSmartPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Smart.Shooting))
            {
                Update();
            }
        }

        private void OnFrameChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Frame")
            {
                Update();
            }
        }

        private void Update()
        {
            BitmapSource? frame = _watched?.LiveView.Frame;
            GuestShooting? shooting = _watched?.Shooting;

            _frame.ImageSource = frame;
            // The mirror is applied only when the current shooting's TakePhotos asks for it, and
            // removed otherwise.
            _frame.RelativeTransform = shooting?.TakePhotos.Mirror == true ? _mirror : Transform.Identity;

            double? source = frame is { PixelWidth: > 0, PixelHeight: > 0 }
                ? (double)frame.PixelWidth / frame.PixelHeight
                : null;

            // A 3:2 frame with a next-shot window aspect of 1 gives a square window; uncropped, or
            // with no shooting or no window aspect, the target stays 1.5, and with no usable frame
            // it may be null.
            double? target = Uncropped ? source : shooting?.WindowAspect(shooting.NextShot) ?? source;

            if (target != _aspect)
            {
                _aspect = target;
                InvalidateArrange();
            }

            // Hidden rather than Collapsed keeps the live rectangle in layout while the message
            // shows over it.
            bool waiting = Waiting || frame is null;

            _live.Visibility = waiting ? Visibility.Hidden : Visibility.Visible;

            _message.Text = WaitingText;
            _message.Visibility = waiting ? Visibility.Visible : Visibility.Collapsed;
        }

        // The window is fitted and rounded in device pixels, centred in the panel.
        private Rect Window(Size size)
        {
            if (_aspect is not { } aspect)
            {
                // Without an aspect the window fills the whole panel.
                return new Rect(size);
            }

            DpiScale dpi = VisualTreeHelper.GetDpi(this);

            var stage = new ScreenRect(0, 0, size.Width * dpi.DpiScaleX, size.Height * dpi.DpiScaleY);

            ScreenRect fit = ScreenLayout.Fit(aspect, 1, stage);

            // Edges are rounded, not the size, so width and height are differences of rounded
            // edges; at DPI scale 1.5 a 400 by 300 panel becomes a 600 by 450 stage, and the
            // rounded result is divided back into device-independent units.
            double left = Math.Round(fit.X);
            double top = Math.Round(fit.Y);

            return new Rect(
                left / dpi.DpiScaleX,
                top / dpi.DpiScaleY,
                (Math.Round(fit.X + fit.Width) - left) / dpi.DpiScaleX,
                (Math.Round(fit.Y + fit.Height) - top) / dpi.DpiScaleY);
        }
    }
}
