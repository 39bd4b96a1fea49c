using System;
using System.Threading;
using System.Threading.Tasks;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services.Share;
using SysaVan.Booth.Services.Storage;

namespace SysaVan.Booth.Services.Capture.Share;

/// One drain pass over one event's capture texts and emails. They share one
/// lazy read of the event's capture settings, and a pass that needs none of
/// them reads nothing.
public sealed class CaptureSharePass
{
    private readonly CaptureShareSender _sender;
    /// <summary>
    /// Lazy is thread-safe by default, so concurrent rows start exactly one read and share its
    /// task.
    /// </summary>
    private readonly Lazy<Task<CaptureShareRead>> _settings;

    internal CaptureSharePass(
        CaptureShareSender sender,
        string eventId,
        bool carryover,
        Func<Task<CaptureShareRead>> read,
        CancellationToken cancellation)
    {
        _sender = sender;
        EventId = eventId;
        Carryover = carryover;
        Cancellation = cancellation;
        // The read isn't started here; a pass whose rows never ask for settings reads nothing.
        _settings = new(read);
    }

    public string EventId { get; }

    /// Whether this pass's event has stopped; its texts and emails then give
    /// up rather than wait for settings.
    public bool Carryover { get; }

    /// <summary>
    /// Background AI-video asks started from this pass stop when this token is cancelled.
    /// </summary>
    internal CancellationToken Cancellation { get; }

    /// Read only. The caller parks or fails the row on a bridge.
    public Task<CaptureShareBridge> BridgeAsync(ShareQueueRow row)
        => _sender.BridgeAsync(this, row);

    /// AI can finish after its text's last upload, and a text that waited for
    /// it would otherwise sit out the whole AiOnlyLimit.
    public Task<int> ReleaseWaitingAiAsync(int max)
        => _sender.ReleaseWaitingAiAsync(this, max);

    /// As ReleaseWaitingAiAsync, for the AI-video wait: every waiting row under
    /// this pass's event whose wait has ended.
    public Task<int> ReleaseWaitingAiVideoAsync()
        => _sender.ReleaseWaitingAiVideoAsync(this);

    /// Decides and sends one text or email of this pass's event.
    public Task<ShareSendResult?> ProcessAsync(ShareQueueRow row, CancellationToken ct)
        => _sender.ProcessAsync(this, row, ct);

    /// <summary>
    /// A failed or cancelled read stays cached for this pass; a new pass reads again.
    /// </summary>
    internal Task<CaptureShareRead> SettingsAsync() => _settings.Value;
}
