/*
 * Exposes the tile's texts and icon as dependency properties for XAML binding, and turns the
 * chosen Accent into two brushes. ApplyAccent maps Accent to a pair of resource keys, looks them
 * up with TryFindResource and writes the results to AccentBackground and AccentForeground, which
 * the markup can bind to. It runs on each Accent change and again on Loaded, since resources
 * defined higher in the element tree are found only once the control has a parent.
 */
using System.Windows;
using System.Windows.Media;

namespace SysaVan.Booth.Views.Controls;

/// <summary>
/// Single-responsibility metric tile: icon tile + big value + caption.
/// The icon tile background/foreground are driven by <see cref="Accent"/>, so there's no
/// caller-side brush-mapping switch.
/// </summary>
public partial class MetricCard
{
    /// <summary>
    /// Title, Unit and Subtitle default to empty strings, so a card with no binding for them starts
    /// blank.
    /// </summary>
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(MetricCard), new PropertyMetadata(string.Empty));

    /// <summary>
    /// Value is text, not a number, and defaults to "0" so the card reads zero before anything is
    /// bound.
    /// </summary>
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(string), typeof(MetricCard), new PropertyMetadata("0"));

    public static readonly DependencyProperty UnitProperty =
        DependencyProperty.Register(nameof(Unit), typeof(string), typeof(MetricCard), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty SubtitleProperty =
        DependencyProperty.Register(nameof(Subtitle), typeof(string), typeof(MetricCard), new PropertyMetadata(string.Empty));

    /// <summary>
    /// The icon is named by a plain string rather than an enum, defaulting to "Upload".
    /// </summary>
    public static readonly DependencyProperty IconKindProperty =
        DependencyProperty.Register(nameof(IconKind), typeof(string), typeof(MetricCard), new PropertyMetadata("Upload"));

    /// <summary>
    /// The change callback fires only when Accent moves away from its current value, so a card left
    /// at the default Cyan gets its brushes from the Loaded handler alone.
    /// </summary>
    public static readonly DependencyProperty AccentProperty =
        DependencyProperty.Register(
            nameof(Accent),
            typeof(MetricAccent),
            typeof(MetricCard),
            new PropertyMetadata(MetricAccent.Cyan, OnAccentChanged));

    /// <summary>
    /// The CLR setters of AccentBackground and AccentForeground are private, and ApplyAccent is
    /// their only writer here; both start null.
    /// </summary>
    public static readonly DependencyProperty AccentBackgroundProperty =
        DependencyProperty.Register(nameof(AccentBackground), typeof(Brush), typeof(MetricCard), new PropertyMetadata(null));

    public static readonly DependencyProperty AccentForegroundProperty =
        DependencyProperty.Register(nameof(AccentForeground), typeof(Brush), typeof(MetricCard), new PropertyMetadata(null));

    public MetricCard()
    {
        InitializeComponent();
        // Re-applies the accent once the control is in the tree, covering the default Cyan and any
        // Accent set before a parent existed.
        Loaded += (_, _) => ApplyAccent();
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Value
    {
        get => (string)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public string Unit
    {
        get => (string)GetValue(UnitProperty);
        set => SetValue(UnitProperty, value);
    }

    public string Subtitle
    {
        get => (string)GetValue(SubtitleProperty);
        set => SetValue(SubtitleProperty, value);
    }

    public string IconKind
    {
        get => (string)GetValue(IconKindProperty);
        set => SetValue(IconKindProperty, value);
    }

    public MetricAccent Accent
    {
        get => (MetricAccent)GetValue(AccentProperty);
        set => SetValue(AccentProperty, value);
    }

    public Brush? AccentBackground
    {
        get => (Brush?)GetValue(AccentBackgroundProperty);
        private set => SetValue(AccentBackgroundProperty, value);
    }

    public Brush? AccentForeground
    {
        get => (Brush?)GetValue(AccentForegroundProperty);
        private set => SetValue(AccentForegroundProperty, value);
    }

    private static void OnAccentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => (d as MetricCard)?.ApplyAccent();

    private void ApplyAccent()
    {
        // Any value other than Pink or Amber falls to the cyan keys, including an undefined one
        // such as (MetricAccent)99.
        var backgroundKey = Accent switch
        {
            MetricAccent.Pink => "Token.Dashboard.MetricIconPinkBg",
            MetricAccent.Amber => "Token.Dashboard.MetricIconAmberBg",
            _ => "Token.Dashboard.MetricIconCyanBg"
        };
        var foregroundKey = Accent switch
        {
            MetricAccent.Pink => "Token.Dashboard.MetricIconPinkFg",
            MetricAccent.Amber => "Token.Dashboard.MetricIconAmberFg",
            _ => "Token.Dashboard.MetricIconCyanFg"
        };
        // A missing key, or a resource that is not a Brush, leaves the property null instead of
        // throwing.
        AccentBackground = TryFindResource(backgroundKey) as Brush;
        AccentForeground = TryFindResource(foregroundKey) as Brush;
    }
}
