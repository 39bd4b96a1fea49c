using CommunityToolkit.Mvvm.ComponentModel;

namespace SysaVan.Booth.ViewModels;

/// <summary>
/// One event card in the carryover section: a closed event's unfinished work
/// with its pending and failed counts.
/// </summary>
public sealed partial class PendingEventViewModel : ObservableObject
{
    public PendingEventViewModel(
        string eventId,
        string name,
        string dateText,
        int pending,
        int failed)
    {
        // EventId is fixed for the card's lifetime, while name, date and counts can change in
        // place.
        EventId = eventId;
        _name = name;
        _dateText = dateText;
        Pending = pending;
        Failed = failed;
    }

    public string EventId { get; }

    [ObservableProperty]
    private string _name;

    [ObservableProperty]
    private string _dateText;

    [ObservableProperty]
    private int _pending;

    /// <summary>
    /// Changing Failed also raises a change for HasFailed so the failed marker updates.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFailed))]
    private int _failed;

    /// <summary>True when the event has at least one failed item.</summary>
    public bool HasFailed => Failed > 0;
}
