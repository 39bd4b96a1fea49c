using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SysaVan.Booth.ViewModels.Capture;

namespace SysaVan.Booth.Views.Capture;

/// <summary>
/// The copies stepper box: the count with a − on its left and a + on its right, each dimmed at its
/// bound, and a note under the pill when each sheet carries two strips.
/// </summary>
public sealed class CopiesBox : IStudioSmartBox
{
    public FrameworkElement Create(StudioSmartBoxContext context)
    {
        GuestSmartState? smart = context.Smart;
        // Without smart state the box shows the shared placeholder instead of a stepper.
        return smart == null ? StudioSmartBoxes.Placeholder(context.Colors) : new CopiesControl(context, smart);
    }
}

/// <summary>
/// The stepper drawn by the control itself; the two ends are transparent <see cref="Border"/>s, each
/// covering half of the control, so their hit area is the whole half.
/// </summary>
internal sealed class CopiesControl : Panel, IDisposable
{
    /// <summary>The opacity of an end at its bound.</summary>
    internal const double LimitOpacity = 0.35;

    private readonly GuestSmartState _smart;
    private readonly GuestScreenViewModel? _host;
    private readonly Brush _text;
    private readonly Brush _pill;
    private readonly Border _less;
    private readonly Border _more;
    private GuestSharing _shown = GuestSharing.Waiting;
    private bool _disposed;

    public CopiesControl(StudioSmartBoxContext context, GuestSmartState smart)
    {
        _smart = smart;
        _host = context.Host;
        _text = SmartText.Brush(context.Colors.Text, 1);
        _pill = SmartText.Brush(context.Colors.Dark, 0.6);

        // A transparent background makes each empty Border catch taps; a null background would let
        // them pass through.
        _less = new Border { Background = System.Windows.Media.Brushes.Transparent };
        _more = new Border { Background = System.Windows.Media.Brushes.Transparent };
        _less.MouseLeftButtonUp += (_, e) => Change(-1, e);
        _more.MouseLeftButtonUp += (_, e) => Change(1, e);
        Children.Add(_less);
        Children.Add(_more);

        _smart.PropertyChanged += OnSmartChanged;
        Update();
    }

    /// <summary>The − end, the control's left half, for tests to reach.</summary>
    internal FrameworkElement Less => _less;

    /// <summary>The + end, the control's right half, for tests to reach.</summary>
    internal FrameworkElement More => _more;

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        // Unhooking stops the smart state from keeping the control alive and from updating it
        // after removal.
        _smart.PropertyChanged -= OnSmartChanged;
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        foreach (UIElement child in Children)
        {
            child.Measure(availableSize);
        }
        return default;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double half = finalSize.Width / 2;
        _less.Arrange(new Rect(0, 0, half, finalSize.Height));
        // The right half takes the remainder, so an odd width leaves no gap between the ends.
        _more.Arrange(new Rect(half, 0, finalSize.Width - half, finalSize.Height));
        return finalSize;
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        Size size = RenderSize;
        // Drawing reads the copy kept by Update, so a paint always matches the values last
        // compared there.
        GuestSharing share = _shown;

        // Nothing draws while printing is not offered.
        if (!share.PrintOffered || size.Width <= 0 || size.Height <= 0)
        {
            return;
        }

        // The pill takes 66% of the height when the note sits under it, the whole height when not.
        double pillHeight = share.TwoUp ? size.Height * 0.66 : size.Height;
        double radius = pillHeight / 2;
        drawingContext.DrawRoundedRectangle(
            _pill, null, new Rect(0, 0, size.Width, pillHeight), radius, radius);

        // A third of the width each for the number and the two signs.
        double digit = pillHeight * 0.45;
        double third = size.Width / 3;
        var center = new Point(size.Width / 2, pillHeight / 2);
        SmartText.Draw(drawingContext, share.Copies.ToString(CultureInfo.InvariantCulture),
            center, digit, width: third * 0.9, _text);
        Point less = new(third / 2, pillHeight / 2);
        Point more = new(size.Width - third / 2, pillHeight / 2);
        double arm = Math.Min(digit, third * 0.6) * 0.35;
        // The − dims at one copy and the + at CopiesMax; the host still decides the count.
        Sign(drawingContext, less, arm, false, share.Copies > 1);
        Sign(drawingContext, more, arm, true, share.Copies < share.CopiesMax);

        if (share.TwoUp)
        {
            double noteHeight = size.Height - pillHeight;
            SmartText.Draw(drawingContext, _smart.Copy.TwoStripsPerPrint,
                new Point(size.Width / 2, pillHeight + noteHeight / 2), noteHeight * 0.5,
                width: size.Width * 0.96, _text);
        }
    }

    /// <summary>A − or a + centred at a point, at full opacity or at the limit's 35%.</summary>
    private void Sign(DrawingContext drawing, Point center, double arm, bool plus, bool active)
    {
        var pen = new Pen(_text, arm * 0.36)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
        };
        drawing.PushOpacity(active ? 1 : LimitOpacity);
        drawing.DrawLine(pen, new Point(center.X - arm, center.Y), new Point(center.X + arm, center.Y));
        if (plus)
        {
            drawing.DrawLine(pen, new Point(center.X, center.Y - arm), new Point(center.X, center.Y + arm));
        }
        drawing.Pop();
    }

    private void OnSmartChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(GuestSmartState.Shooting))
        {
            Update();
        }
    }

    /// <summary>Repaints only when the shown values changed.</summary>
    private void Update()
    {
        GuestSharing fresh = _smart.Shooting.Share;
        // While printing is not offered the control takes no taps and lets them reach what lies
        // beneath.
        IsHitTestVisible = fresh.PrintOffered;
        // Only a change in a drawn value repaints; other share changes just replace the kept copy.
        if (fresh.PrintOffered != _shown.PrintOffered
            || fresh.Copies != _shown.Copies
            || fresh.CopiesMax != _shown.CopiesMax
            || fresh.TwoUp != _shown.TwoUp)
        {
            InvalidateVisual();
        }
        _shown = fresh;
    }

    /// <summary>Asks the host to step the copies count.</summary>
    private void Change(int by, MouseButtonEventArgs e)
    {
        // Rechecked against the live state, since the offer can end between the last Update and
        // the tap.
        if (_disposed || !_smart.Shooting.Share.PrintOffered)
        {
            return;
        }
        // Handled so the tap is not also taken by an element under the control.
        e.Handled = true;
        _host?.ChangeCopies(by);
    }
}
