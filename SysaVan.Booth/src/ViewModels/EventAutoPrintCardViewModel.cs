using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services.Capture;
using SysaVan.Booth.Services.EventSession;
using SysaVan.Booth.Services.Sync;

namespace SysaVan.Booth.ViewModels;

/// <summary>
/// <para>The event's auto print card under Settings' Printing section, whether or not a booth is
/// open. It shows the running event's choices during capture and the event selected on Home
/// otherwise.</para>
///
/// <para>Only the running event's choices save from here; any other event's card is read-only,
/// and its choices change on the start wizard's Printing step.</para>
/// </summary>
public sealed partial class EventAutoPrintCardViewModel(
    ICaptureEventPrinting printing,
    ISyncManifestStore manifests,
    IEventSessionService session,
    IEffectiveEventType eventType,
    ILogger log) : ObservableObject
{
    public const string PrintingOffLine = "Booth printing is off for this event. Turn it on in the dashboard.";
    public const string ReadOnlyLine = "Change these on the start wizard's Printing step.";

    private const string SaveFailedMessage = "Couldn't save the change. Try again.";

    private readonly ICaptureEventPrinting _printing = printing;
    private readonly ISyncManifestStore _manifests = manifests;
    private readonly IEventSessionService _session = session;
    private readonly IEffectiveEventType _eventType = eventType;
    private readonly ILogger _log = log;

    private Task _saving = Task.CompletedTask;

    /// <remarks>
    /// Counts refreshes, so when reads overlap only the latest one's card is shown.
    /// </remarks>
    private int _refreshes;

    /// <summary>
    /// The running event the card's changes save to. Null keeps the card from saving.
    /// </summary>
    private string? _runningEventId;

    [ObservableProperty]
    public partial bool IsVisible { get; set; }

    /// <summary>Null while there's no card or the event's printing is off.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsChoices))]
    public partial CaptureEventPrintingViewModel? Choices { get; set; }

    /// <summary>
    /// The header naming the event behind the card: the running event's during capture, the one
    /// selected on Home otherwise. Empty while the card's hidden.
    /// </summary>
    [ObservableProperty]
    public partial string Title { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool IsPrintingOff { get; set; }

    public bool ShowsChoices => Choices is not null;

    public bool IsReadOnly
    {
        get;
        set => SetProperty(ref field, value);
    }

    /// <summary>
    /// Shown when a change to the running event's choices couldn't be saved; cleared by a
    /// successful save or a new render of the card.
    /// </summary>
    [ObservableProperty]
    public partial string? StatusMessage { get; set; }

    /// <summary>
    /// Settles when the card's saves so far have finished; already complete while nothing's
    /// pending.
    /// </summary>
    internal Task Saving => _saving;

    /// <summary>
    /// Rebuilds the card from the event's manifest, whether or not a booth is open: the running
    /// event's applied choices, or a preview otherwise. Successive calls are ordered: an older
    /// read that finishes late drops its result. Only cancellation escapes; a failed read leaves
    /// the card hidden, and the rest of the display renders without it.
    /// </summary>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        // Taken before any await, so a later call always gets a higher number than one still
        // reading.
        var refresh = ++_refreshes;
        Card? card = null;

        try
        {
            // Let a save still in flight land first, so the read sees it.
            await _saving.ConfigureAwait(true);
            card = await ReadAsync(ct).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogWarning(ex, "Capture: couldn't read the event's auto print for Settings; hiding its card");
        }

        // Only the latest call renders; an older read finishing late, or one that failed, is
        // dropped so it can't overwrite a newer card.
        if (refresh == _refreshes)
        {
            Show(card);
        }
    }

    private async Task<Card?> ReadAsync(CancellationToken ct)
    {
        // An offline event gets no card, and neither does a view model built without printing or
        // manifests.
        if (_printing is null || _manifests is null || !string.IsNullOrEmpty(_session.CurrentOfflineEventName))
        {
            return null;
        }

        var running = _session.CurrentEventId;
        var isRunning = !string.IsNullOrEmpty(running);
        // With no event running, the card previews the event selected on Home; with neither,
        // there's nothing to show.
        var eventId = isRunning ? running! : _eventType?.SelectedOnHome;
        if (string.IsNullOrEmpty(eventId))
        {
            return null;
        }

        var manifest = await _manifests.ReadAsync(eventId!, ct).ConfigureAwait(true);
        // A manifest with no capture setup hides the card instead of showing an empty one.
        if (manifest?.Capture is null)
        {
            return null;
        }

        var title = $"Auto print for {manifest.Name}";

        if (!manifest.Branding.PrintEnabled)
        {
            // Printing is off for the event: a card with no choices under it.
            return new Card(eventId!, title, isRunning, null);
        }

        // The running event shows what's applied now, falling back to a preview when nothing has
        // been applied yet.
        var choices = isRunning ? _printing.GetApplied(eventId!)?.Choices : null;
        choices ??= await _printing.PreviewAsync(eventId!, ct).ConfigureAwait(true);
        if (choices is null)
        {
            // No choices to show.
            return null;
        }

        return new Card(eventId!, title, isRunning,
            CaptureEventPrintingViewModel.For(manifest, choices, isRunning));
    }

    private void Show(Card? card)
    {
        // Unhooked before the card changes, so an edit on the old choices can't save to the new
        // event.
        if (Choices is not null)
        {
            Choices.Changed -= OnChoicesChanged;
        }

        // Only a running card keeps an event to save to; a preview or hidden card clears it, so
        // later changes don't save.
        _runningEventId = card is { Running: true } ? card.EventId : null;
        IsVisible = card is not null;
        Title = card?.Title ?? string.Empty;
        // True only for a shown card whose printing is off; a hidden card has no choices either
        // but isn't off.
        IsPrintingOff = card is { Choices: null };

        // Another event's choices show, but change only on the start wizard.
        IsReadOnly = card is { Running: false, Choices: not null };
        StatusMessage = null;

        Choices = card?.Choices;
        // Read-only cards aren't hooked, so their edits never reach a save.
        if (Choices is not null && _runningEventId is not null)
        {
            Choices.Changed += OnChoicesChanged;
        }
    }

    private void OnChoicesChanged(object? sender, EventArgs _)
    {
        if (sender is CaptureEventPrintingViewModel { Choices: { } choices } && _runningEventId is not null)
        {
            // Chaining onto the previous save keeps saves in order, so an older choice can't land
            // after a newer one.
            _saving = SaveAsync(_saving, _runningEventId, choices);
        }
    }

    /// <remarks>
    /// Saves are fire-and-forget but run one after another: a failed save shows
    /// <see cref="SaveFailedMessage"/>, and a throw never escapes, since nothing awaits the save.
    /// </remarks>
    private async Task SaveAsync(Task before, string eventId, CaptureEventPrinting choices)
    {
        // The previous save can't throw here, since each save catches its own failures.
        await before.ConfigureAwait(true);

        try
        {
            // False means the event has no row to save into, which counts as a failure like a
            // throw.
            if (await _printing!.ChangeAsync(eventId, choices).ConfigureAwait(true))
            {
                StatusMessage = null;
                return;
            }

            _log.LogWarning("Capture: event {EventId} has no row; its auto print change wasn't saved", eventId);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Capture: couldn't save event {EventId}'s auto print", eventId);
        }

        // Reached on both a false result and a throw; only a successful save clears the message.
        StatusMessage = SaveFailedMessage;
    }

    /// <summary>
    /// One render of the card: the event, the header that names it, and the choices behind it.
    /// Choices is null while the event's printing is off.
    /// </summary>
    private sealed record Card(
        string EventId,
        string Title,
        bool Running,
        CaptureEventPrintingViewModel? Choices);
}
