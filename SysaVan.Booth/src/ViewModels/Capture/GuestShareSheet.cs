/*
 * Runs a guest contact sheet through three stages: an optional consent step, keypad entry, and a
 * sent confirmation. Keypad commands edit Entry, and the display text, parsed recipient and send
 * readiness are re-announced each time Entry changes. Every command first asks the injected gate
 * and does nothing when it answers false, then checks the current stage. Sending, closing and
 * stage moves are reported to the owner through the callbacks, and ShowSent fills the confirmation
 * text from outside the commands.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SysaVan.Booth.Services.Capture;
using SysaVan.Booth.Services.Capture.Kiosk;
using SysaVan.Booth.Services.Storage;

namespace SysaVan.Booth.ViewModels.Capture;

// The SMS/Email overlay on the booth capture screen.
public sealed partial class GuestShareSheet : ObservableObject
{
    /// <summary>
    /// Every command calls this first and returns when it yields false, so the owner can block all
    /// input at once.
    /// </summary>
    private readonly Func<bool> _gate;
    private readonly Action<GuestShareSheet> _send;
    private readonly Action<GuestShareSheet> _close;
    private readonly Action<GuestShareSheet> _stageChanged;

    // With consent text the guest must agree before the keypad shows.
    public GuestShareSheet(
        ShareQueueType channel,
        string? consent,
        GuestSheetLook look,
        CaptureGuestCopy copy,
        Func<bool> gate,
        Action<GuestShareSheet> send,
        Action<GuestShareSheet> close,
        Action<GuestShareSheet> stageChanged)
    {
        Channel = channel;
        Consent = consent;
        Look = look;
        Copy = copy;
        _gate = gate;
        _send = send;
        _close = close;
        _stageChanged = stageChanged;
        // The constructor and Again use the same rule: a null consent text skips straight to the
        // keypad.
        _stage = consent is null ? GuestSheetStage.Entry : GuestSheetStage.Consent;
    }

    public ShareQueueType Channel { get; }

    public bool IsPhone => Channel == ShareQueueType.Sms;

    public string? Consent { get; }

    public GuestSheetLook Look { get; }

    public CaptureGuestCopy Copy { get; }

    public string Title => IsPhone
        ? Copy.TextTitle
        : Copy.EmailTitle;

    public int SentCount { get; private set; }

    public string AgainLabel => IsPhone
        ? Copy.TextMeToo
        : Copy.EmailMeToo;

    // Someone has already been sent to and the sheet waits for the next person.
    public bool AwaitsLaterPerson => SentCount > 0 && (Stage == GuestSheetStage.Consent || Stage == GuestSheetStage.Entry && IsEmpty);

    public string Placeholder => IsPhone
        ? Copy.PhonePlaceholder
        : Copy.EmailPlaceholder;

    public string? FinePrintTitle => IsPhone
        ? Copy.SmsConsentTitle
        : Copy.EmailConsentTitle;

    public string? FinePrint => IsPhone
        ? Copy.SmsConsent
        : Copy.EmailConsent;

    public string Shown => IsPhone
        ? GuestContact.FormatPhone(Entry)
        : Entry;

    public bool IsEmpty => Entry.Length == 0;

    /// <summary>
    /// Null when GuestContact does not accept the text for this channel; CanSend follows from it,
    /// so Send stays blocked until a usable address or number is typed.
    /// </summary>
    public string? Recipient => IsPhone
        ? GuestContact.Phone(Entry)
        : GuestContact.Email(Entry);

    public bool CanSend => Recipient is not null;

    public bool ShowsCheckNumber => IsPhone && GuestContact.IsWholeButInvalid(Entry);

    /// <summary>
    /// Changing Stage re-announces every Shows flag and AwaitsLaterPerson, so the card switches
    /// faces without any extra calls.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(ShowsConsent),
        nameof(ShowsPhone),
        nameof(ShowsEmail),
        nameof(ShowsSent),
        nameof(AwaitsLaterPerson))]
    private GuestSheetStage _stage;

    [ObservableProperty]
    private string _sentTitle = string.Empty;

    [ObservableProperty]
    private string _sentLine = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsSentCount))]
    private string? _sentCountLine;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsSentWhenReady))]
    private string? _sentWhenReady;

    /// <summary>
    /// Each property computed from Entry is listed here; a new one must be added here too, or the
    /// view will not refresh it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(Shown),
        nameof(IsEmpty),
        nameof(Recipient),
        nameof(CanSend),
        nameof(ShowsCheckNumber),
        nameof(AwaitsLaterPerson))]
    private string _entry = string.Empty;

    public bool ShowsSentCount => SentCountLine is not null;

    public bool ShowsSentWhenReady => SentWhenReady is not null;

    // What flips the card's face: consent ribbon instead of the keypad.
    public bool ShowsConsent => Stage == GuestSheetStage.Consent;

    public bool ShowsPhone => Stage == GuestSheetStage.Entry && IsPhone;

    public bool ShowsEmail => Stage == GuestSheetStage.Entry && !IsPhone;

    public bool ShowsSent => Stage == GuestSheetStage.Sent;

    public void ShowSent(bool online, string? whenReady = null)
    {
        // Offline sends are titled as queued and show the queued line instead of the masked
        // address.
        SentTitle = online
            ? Copy.Sent
            : Copy.Queued;
        SentLine = !online
            ? Copy.QueuedLine
            : IsPhone
                ? GuestContact.MaskPhone(Entry)
                : GuestContact.MaskEmail(Entry);
        // The count line appears only from the second person on; for example, after two sends
        // SentCount is 2 and PeopleLine(2, online) is shown.
        SentCountLine = SentCount > 1
            ? Copy.PeopleLine(SentCount, online)
            : null;
        // A when-ready note is kept only for online sends and is dropped otherwise.
        SentWhenReady = online ? whenReady : null;
    }

    [RelayCommand]
    private void Key(string? key)
    {
        if (!_gate() || Stage != GuestSheetStage.Entry || string.IsNullOrEmpty(key))
        {
            return;
        }

        // Phone entry goes through GuestContact.TypeDigit, which decides how each character
        // changes the text.
        if (IsPhone)
        {
            // Only single keys go through to the digit typing.
            Entry = key.Length == 1
                ? GuestContact.TypeDigit(Entry, key[0])
                : Entry;
            return;
        }

        // A domain key replaces everything from an existing @ onwards.
        var at = Entry.IndexOf('@', StringComparison.Ordinal);
        var next = key.Length > 1 && key[0] == '@' && at >= 0
            ? Entry[..at] + key
            : Entry + key;
        // A key that would push the text past 256 characters is ignored, and Entry stays
        // unchanged.
        if (next.Length <= 256)
        {
            Entry = next;
        }
    }

    [RelayCommand]
    private void Erase()
    {
        if (!_gate() || Stage != GuestSheetStage.Entry || Entry.Length == 0)
        {
            return;
        }

        // Removes only the last character; the guard above keeps this from running on empty text.
        Entry = Entry[..^1];
    }

    [RelayCommand]
    private void Clear()
    {
        if (!_gate() || Stage != GuestSheetStage.Entry)
        {
            return;
        }

        Entry = string.Empty;
    }

    [RelayCommand]
    private void Agree()
    {
        if (!_gate() || Stage != GuestSheetStage.Consent)
        {
            return;
        }

        Stage = GuestSheetStage.Entry;
        // The owner is told after the stage has already moved to Entry.
        _stageChanged(this);
    }

    [RelayCommand]
    private void Decline()
    {
        if (!_gate() || Stage != GuestSheetStage.Consent)
        {
            return;
        }

        // If no one has been sent to yet, declining closes the sheet. Otherwise it goes back to
        // the earlier sent confirmation.
        if (SentCount == 0)
        {
            _close(this);
        }
        else
        {
            Stage = GuestSheetStage.Sent;
            _stageChanged(this);
        }
    }

    [RelayCommand]
    private void Close()
    {
        // Closing is allowed from any stage and depends only on the gate.
        if (!_gate())
        {
            return;
        }

        _close(this);
    }

    [RelayCommand]
    private void Again()
    {
        if (!_gate() || Stage != GuestSheetStage.Sent)
        {
            return;
        }

        // Entry is cleared so the next guest starts blank, and consent is asked again whenever
        // consent text exists.
        Entry = string.Empty;
        Stage = Consent is null ? GuestSheetStage.Entry : GuestSheetStage.Consent;
        _stageChanged(this);
    }

    [RelayCommand]
    private void Send()
    {
        if (!_gate() || Stage != GuestSheetStage.Entry || !CanSend)
        {
            return;
        }

        SentCount++;
        // SentCount is a plain property with a private setter, so its change must be raised by
        // hand.
        OnPropertyChanged(nameof(SentCount));
        // The stage is set to Sent before _send runs, so the callback sees the new stage and the
        // updated count.
        Stage = GuestSheetStage.Sent;
        _send(this);
    }
}
