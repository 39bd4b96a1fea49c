using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Services;
using SysaVan.Booth.Services.Share;
using SysaVan.Booth.Services.Storage;

namespace SysaVan.Booth.ViewModels.Capture;

/// <summary>What the operator chose when AI-call texts were still unsent at stop or quit.</summary>
public enum WaitingAiAnswer
{
    /// <summary>Go ahead: nothing waits, or the operator lets the texts go unsent for now.</summary>
    Cancel,
    /// <summary>Keep the event (and the app) open until the texts have sent.</summary>
    Wait,
    /// <summary>Send the texts now without their AI photos, then go ahead.</summary>
    SendNow,
}

/// <summary>
/// Asks, before an event stops or the app quits, what to do with texts and emails that still wait
/// for their AI photos; "Send now" releases them to the relay and waits a little for them to go.
/// </summary>
public sealed partial class WaitingAiPrompt : ObservableObject
{
    // How long Send now waits for the relay before the stop or quit goes ahead anyway.
    private static readonly TimeSpan _sendNowLimit = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan _sendNowPoll = TimeSpan.FromMilliseconds(250);

    private readonly IShareQueueRepository _shares;
    private readonly IShareRelayWaker _relay;
    private readonly IConfirmationDialogService _confirm;
    private readonly TimeProvider _time;
    private readonly ILogger<WaitingAiPrompt> _log;

    public WaitingAiPrompt(IShareQueueRepository shares, IShareRelayWaker relay, IConfirmationDialogService confirm,
        TimeProvider time, ILogger<WaitingAiPrompt> log)
    {
        _shares = shares;
        _relay = relay;
        _confirm = confirm;
        _time = time;
        _log = log;
    }

    /// <summary>True while Send now drains the texts; the dashboard's Stop button reads "Sending…".</summary>
    [ObservableProperty]
    public partial bool IsSending { get; private set; }

    public WaitingAiAnswer Ask(string eventId)
    {
        var waiting = _shares.CountUnsentAi(eventId);
        if (waiting.Total == 0) return WaitingAiAnswer.Cancel;

        var what = waiting.Texts > 0 && waiting.Emails > 0
            ? $"{waiting.Texts} texts and {waiting.Emails} emails"
            : waiting.Texts > 0 ? $"{waiting.Texts} texts" : $"{waiting.Emails} emails";
        // Closing the dialog keeps things open: nothing is lost by waiting.
        return _confirm.Confirm(
            "AI photos haven't sent yet",
            $"{what} still wait for their AI photos. Send them now without the AI photos, or wait for them?",
            "Send now", false, "Wait")
            ? WaitingAiAnswer.SendNow
            : WaitingAiAnswer.Wait;
    }

    public async Task SendNowAsync(string eventId, CancellationToken ct)
    {
        IsSending = true;
        try
        {
            var released = _shares.SendNow(eventId, _time.GetUtcNow());
            _log.LogInformation("Send now: {Count} AI-call texts released for {EventId}", released, eventId);
            _relay.Wake();
            var until = _time.GetUtcNow() + _sendNowLimit;
            while (_shares.CountUnsentAi(eventId).Total > 0 && _time.GetUtcNow() < until)
            {
                await Task.Delay(_sendNowPoll, _time, ct).ConfigureAwait(false);
            }
        }
        finally
        {
            IsSending = false;
        }
    }
}
