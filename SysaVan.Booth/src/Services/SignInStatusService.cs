using System.ComponentModel;

namespace SysaVan.Booth.Services;

/// <summary>
/// Whether the cloud refused this booth's credential (a 401 on the authenticated client).
/// The first refusal asks the shell to sign in again; a later success (the bus's
/// SignInRecovered, or a new pairing) lifts the block.
/// </summary>
public sealed class SignInStatusService : INotifyPropertyChanged
{
    private volatile bool _isBlockedNow;

    public SignInStatusService(BoothNotificationBus bus)
    {
        bus.SignInRecovered += (_, _) => IsBlockedNow = false;
    }

    public bool IsBlockedNow
    {
        get => _isBlockedNow;
        private set
        {
            if (_isBlockedNow == value) return;
            _isBlockedNow = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsBlockedNow)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Raised once per block, when the credential is first refused.</summary>
    public event EventHandler? SignInAgainRequested;

    public void MarkRefused()
    {
        if (IsBlockedNow) return;
        IsBlockedNow = true;
        SignInAgainRequested?.Invoke(this, EventArgs.Empty);
    }
}
