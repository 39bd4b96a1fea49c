using System.ComponentModel;

namespace SysaVan.Booth.Services;

/// <summary>
/// Whether the cloud reports this booth's subscription as lapsed. Set by
/// <see cref="BoothHttpStatusHandler"/> on a 402 and cleared when the bus reports the
/// subscription recovered; the shell's banner binds to <see cref="IsLapsed"/>.
/// </summary>
public sealed class SubscriptionStatusService : INotifyPropertyChanged
{
    private volatile bool _isLapsed;

    public SubscriptionStatusService(BoothNotificationBus bus)
    {
        bus.SubscriptionRecovered += (_, _) => IsLapsed = false;
    }

    public bool IsLapsed
    {
        get => _isLapsed;
        private set
        {
            if (_isLapsed == value) return;
            _isLapsed = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsLapsed)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The cloud answered 402: the subscription is not paid.</summary>
    public void MarkLapsed() => IsLapsed = true;
}
