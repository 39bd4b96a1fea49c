/*
 * Draws one queue tile from bindable values and animates a pulse along its position bar while
 * IsMoving is true. All of the code-side logic is in UpdatePulse, which is called from the
 * IsMoving change callback, the track's SizeChanged event and Loaded; Unloaded clears the
 * animation directly. UpdatePulse either removes any running animation or starts a fresh endless
 * sweep sized to the current track width, so whichever event fires last decides the state. The
 * other properties, including the problem and done flags and the commands, have no callbacks here
 * and only feed the markup.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using MaterialDesignThemes.Wpf;

namespace SysaVan.Booth.Views.Controls;

/// <summary>
/// Live-queue summary tile: accent-coloured icon, big word, detail line, and a thin
/// full-bar position track. IsProblem/IsDone escalate; IsMoving sweeps a pale pulse.
/// </summary>
public partial class QueueTile : UserControl
{
    // One shared sweep duration for every moving tile.
    private static readonly TimeSpan _sweep = TimeSpan.FromSeconds(1.4);

    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(QueueTile),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty IconKindProperty =
        DependencyProperty.Register(nameof(IconKind), typeof(PackIconKind), typeof(QueueTile),
            new PropertyMetadata((PackIconKind)1966));

    /// <summary>
    /// Defaults to Brushes.White until the host supplies a colour.
    /// </summary>
    public static readonly DependencyProperty AccentProperty =
        DependencyProperty.Register(nameof(Accent), typeof(Brush), typeof(QueueTile),
            new PropertyMetadata(Brushes.White));

    public static readonly DependencyProperty WordProperty =
        DependencyProperty.Register(nameof(Word), typeof(string), typeof(QueueTile),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty LineProperty =
        DependencyProperty.Register(nameof(Line), typeof(string), typeof(QueueTile),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty IsProblemProperty =
        DependencyProperty.Register(nameof(IsProblem), typeof(bool), typeof(QueueTile),
            new PropertyMetadata(false));

    public static readonly DependencyProperty IsDoneProperty =
        DependencyProperty.Register(nameof(IsDone), typeof(bool), typeof(QueueTile),
            new PropertyMetadata(false));

    /// <summary>
    /// Only IsMoving has a change callback, because it alone drives code: toggling it starts or
    /// stops the sweep at once.
    /// </summary>
    public static readonly DependencyProperty IsMovingProperty =
        DependencyProperty.Register(nameof(IsMoving), typeof(bool), typeof(QueueTile),
            new PropertyMetadata(false, OnIsMovingChanged));

    /// <summary>
    /// Registered without metadata, so Command, CommandParameter and RetryCommand all default to
    /// null.
    /// </summary>
    public static readonly DependencyProperty CommandProperty =
        DependencyProperty.Register(nameof(Command), typeof(ICommand), typeof(QueueTile));

    public static readonly DependencyProperty CommandParameterProperty =
        DependencyProperty.Register(nameof(CommandParameter), typeof(object), typeof(QueueTile));

    public static readonly DependencyProperty RetryCommandProperty =
        DependencyProperty.Register(nameof(RetryCommand), typeof(ICommand), typeof(QueueTile));

    /// <summary>
    /// Defaults to "Retry", so the retry action has a label even when the host passes none.
    /// </summary>
    public static readonly DependencyProperty RetryNameProperty =
        DependencyProperty.Register(nameof(RetryName), typeof(string), typeof(QueueTile),
            new PropertyMetadata("Retry"));

    public QueueTile()
    {
        InitializeComponent();

        // The pulse sweep endpoints derive from the track width; a width
        // change must restart the animation with fresh endpoints.
        BarTrack.SizeChanged += (_, _) => UpdatePulse();
        // Needed because UpdatePulse does nothing while IsLoaded is false. If IsMoving was set to
        // true before the tile loaded, this handler is what finally starts the sweep.
        Loaded += (_, _) => UpdatePulse();
        // Removes the forever-repeating animation so it stops ticking once the tile leaves the
        // tree. Loaded starts it again if the tile returns.
        Unloaded += (_, _) =>
            PulseShift.BeginAnimation(TranslateTransform.XProperty, null);
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public PackIconKind IconKind
    {
        get => (PackIconKind)GetValue(IconKindProperty);
        set => SetValue(IconKindProperty, value);
    }

    public Brush Accent
    {
        get => (Brush)GetValue(AccentProperty);
        set => SetValue(AccentProperty, value);
    }

    public string Word
    {
        get => (string)GetValue(WordProperty);
        set => SetValue(WordProperty, value);
    }

    public string Line
    {
        get => (string)GetValue(LineProperty);
        set => SetValue(LineProperty, value);
    }

    public bool IsProblem
    {
        get => (bool)GetValue(IsProblemProperty);
        set => SetValue(IsProblemProperty, value);
    }

    public bool IsDone
    {
        get => (bool)GetValue(IsDoneProperty);
        set => SetValue(IsDoneProperty, value);
    }

    public bool IsMoving
    {
        get => (bool)GetValue(IsMovingProperty);
        set => SetValue(IsMovingProperty, value);
    }

    public ICommand? Command
    {
        get => (ICommand?)GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    public object? CommandParameter
    {
        get => GetValue(CommandParameterProperty);
        set => SetValue(CommandParameterProperty, value);
    }

    public ICommand? RetryCommand
    {
        get => (ICommand?)GetValue(RetryCommandProperty);
        set => SetValue(RetryCommandProperty, value);
    }

    public string RetryName
    {
        get => (string)GetValue(RetryNameProperty);
        set => SetValue(RetryNameProperty, value);
    }

    // Pulse sweeps the bar when moving. The animation lives only while moving.
    private void UpdatePulse()
    {
        var width = BarTrack.ActualWidth;
        // All three conditions must hold: the tile is moving, it is loaded and its track has been
        // measured. Before layout ActualWidth is 0, which would give a zero-width pulse and an
        // empty sweep, so that case waits for SizeChanged.
        if (!IsMoving || !IsLoaded || width <= 0)
        {
            // Passing null removes the animation and lets X return to its base value.
            PulseShift.BeginAnimation(TranslateTransform.XProperty, null);
            return;
        }

        // The pulse is a third of the track, so a 300-wide track gives a 100-wide pulse.
        Pulse.Width = width / 3;
        // Starting at -Pulse.Width puts the pulse fully left of the track, and ending at width
        // puts it fully past the right edge. For width 300 it travels from -100 to 300, 400 units
        // in 1.4 seconds, then jumps back and repeats.
        var anim = new DoubleAnimation(-Pulse.Width, width, _sweep)
        {
            RepeatBehavior = RepeatBehavior.Forever,
        };
        // Cap the sweep at 30 fps.
        Timeline.SetDesiredFrameRate(anim, 30);
        // Starting a new animation on the same property replaces the running one, so repeated
        // calls after resizes do not stack sweeps.
        PulseShift.BeginAnimation(TranslateTransform.XProperty, anim);
    }

    /// <summary>
    /// The property is registered on QueueTile, so d is a QueueTile. The callback ignores the old
    /// and new values and lets UpdatePulse read IsMoving itself.
    /// </summary>
    private static void OnIsMovingChanged(DependencyObject d, DependencyPropertyChangedEventArgs _)
    {
        ((QueueTile)d).UpdatePulse();
    }
}
