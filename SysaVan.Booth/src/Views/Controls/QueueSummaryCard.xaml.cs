/*
 * Shows a titled list of queued items with an empty state, a failure count with a retry command,
 * and footer and warning text, all supplied through dependency properties. The one derived value
 * is HasRows. Setting ItemsSource runs OnItemsSourceChanged, which moves the CollectionChanged
 * subscription from the old source to the new one and then calls RecomputeHasRows. Every later
 * change notification from the live source calls RecomputeHasRows again. FailedCount and
 * HasFailures are independent inputs, and setting one does not change the other.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SysaVan.Booth.Views.Controls;

/// <summary>
/// "This event · queued" summary grid: titled rows, an empty state, a failure count
/// with retry, and footer/warning text.
/// </summary>
public partial class QueueSummaryCard : UserControl
{
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(QueueSummaryCard),
            new PropertyMetadata(string.Empty));

    /// <summary>
    /// Defaults to a fixed sentence, so the empty state has text even when the host sets nothing.
    /// </summary>
    public static readonly DependencyProperty EmptyStateTextProperty =
        DependencyProperty.Register(nameof(EmptyStateText), typeof(string), typeof(QueueSummaryCard),
            new PropertyMetadata("No items in queue."));

    /// <summary>
    /// The change callback keeps HasRows in step with the source; without it HasRows would stay at
    /// its false default.
    /// </summary>
    public static readonly DependencyProperty ItemsSourceProperty =
        DependencyProperty.Register(nameof(ItemsSource), typeof(System.Collections.IEnumerable),
            typeof(QueueSummaryCard), new PropertyMetadata(null, OnItemsSourceChanged));

    public static readonly DependencyProperty ItemTemplateProperty =
        DependencyProperty.Register(nameof(ItemTemplate), typeof(DataTemplate), typeof(QueueSummaryCard),
            new PropertyMetadata(null));

    /// <summary>
    /// Written only by RecomputeHasRows through the private setter; the host reads it but does not
    /// set it.
    /// </summary>
    public static readonly DependencyProperty HasRowsProperty =
        DependencyProperty.Register(nameof(HasRows), typeof(bool), typeof(QueueSummaryCard),
            new PropertyMetadata(false));

    /// <summary>
    /// Starts at 0. No code here compares FailedCount with zero, so the host must set HasFailures
    /// itself.
    /// </summary>
    public static readonly DependencyProperty FailedCountProperty =
        DependencyProperty.Register(nameof(FailedCount), typeof(int), typeof(QueueSummaryCard),
            new PropertyMetadata(0));

    public static readonly DependencyProperty HasFailuresProperty =
        DependencyProperty.Register(nameof(HasFailures), typeof(bool), typeof(QueueSummaryCard),
            new PropertyMetadata(false));

    public static readonly DependencyProperty RetryFailedCommandProperty =
        DependencyProperty.Register(nameof(RetryFailedCommand), typeof(ICommand), typeof(QueueSummaryCard),
            new PropertyMetadata(null));

    public static readonly DependencyProperty FooterTextProperty =
        DependencyProperty.Register(nameof(FooterText), typeof(string), typeof(QueueSummaryCard),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty WarningTextProperty =
        DependencyProperty.Register(nameof(WarningText), typeof(string), typeof(QueueSummaryCard),
            new PropertyMetadata(string.Empty));

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string EmptyStateText
    {
        get => (string)GetValue(EmptyStateTextProperty);
        set => SetValue(EmptyStateTextProperty, value);
    }

    public System.Collections.IEnumerable? ItemsSource
    {
        get => (System.Collections.IEnumerable?)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public DataTemplate? ItemTemplate
    {
        get => (DataTemplate?)GetValue(ItemTemplateProperty);
        set => SetValue(ItemTemplateProperty, value);
    }

    public bool HasRows
    {
        get => (bool)GetValue(HasRowsProperty);
        private set => SetValue(HasRowsProperty, value);
    }

    public int FailedCount
    {
        get => (int)GetValue(FailedCountProperty);
        set => SetValue(FailedCountProperty, value);
    }

    public bool HasFailures
    {
        get => (bool)GetValue(HasFailuresProperty);
        set => SetValue(HasFailuresProperty, value);
    }

    public ICommand? RetryFailedCommand
    {
        get => (ICommand?)GetValue(RetryFailedCommandProperty);
        set => SetValue(RetryFailedCommandProperty, value);
    }

    public string FooterText
    {
        get => (string)GetValue(FooterTextProperty);
        set => SetValue(FooterTextProperty, value);
    }

    public string WarningText
    {
        get => (string)GetValue(WarningTextProperty);
        set => SetValue(WarningTextProperty, value);
    }

    public QueueSummaryCard()
    {
        InitializeComponent();
    }

    private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // The property is registered on QueueSummaryCard, so d is normally this control; the
        // pattern match just skips anything else.
        if (d is not QueueSummaryCard card)
        {
            return;
        }

        // Re-subscribe CollectionChanged whenever the source changes, and always
        // re-evaluate HasRows for the new source.
        if (e.OldValue is INotifyCollectionChanged oldObservable)
        {
            // Detaching the old handler stops a replaced collection from still rewriting HasRows,
            // and drops that collection's reference to this card.
            oldObservable.CollectionChanged -= card.OnSourceCollectionChanged;
        }
        // A source that does not raise change notifications, such as a List<T>, gets no handler.
        // For that source HasRows is computed once here and does not follow later edits to the
        // list.
        if (e.NewValue is INotifyCollectionChanged newObservable)
        {
            newObservable.CollectionChanged += card.OnSourceCollectionChanged;
        }

        // Runs on every swap, including a swap to null, which yields false.
        card.RecomputeHasRows();
    }

    private void OnSourceCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Any change kind (Add, Remove or Reset) triggers a full recheck, since the card only
        // needs to know whether the source is empty.
        RecomputeHasRows();
    }

    /// <summary>
    /// ICollection.Count when available (the common ObservableCollection case),
    /// else peek the enumerator rather than materialising the whole sequence.
    /// </summary>
    private void RecomputeHasRows()
    {
        if (ItemsSource is null)
        {
            HasRows = false;
        }
        else if (ItemsSource is System.Collections.ICollection counted)
        {
            // Example: when an ObservableCollection goes from 0 to 1 item it raises
            // CollectionChanged, Count becomes 1 and HasRows flips to true. Removing that item
            // flips it back to false.
            HasRows = counted.Count > 0;
        }
        else
        {
            // For a bare IEnumerable a single step is enough: a lazy sequence is run only up to
            // its first element.
            var enumerator = ItemsSource.GetEnumerator();
            // The finally block disposes enumerators that implement IDisposable even if MoveNext
            // throws. Non-generic enumerators without IDisposable are skipped by the as cast.
            try
            {
                // True means the source has at least one element.
                HasRows = enumerator.MoveNext();
            }
            finally
            {
                (enumerator as System.IDisposable)?.Dispose();
            }
        }
    }
}
