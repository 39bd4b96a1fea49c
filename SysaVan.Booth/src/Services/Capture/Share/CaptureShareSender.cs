using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services.Share;
using SysaVan.Booth.Services.Storage;
using SysaVan.Booth.Services.Sync;
using SysaVan.Booth.Services.Variants;

namespace SysaVan.Booth.Services.Capture.Share;

/// The booth's relay of capture texts and emails. A share may wait for its
/// uploads, for the AI photos of its pictures, and for its AI video, and the
/// drain hands every row of an event a pass that reads the event's capture
/// settings once.
public sealed class CaptureShareSender
{
    /// The failure reason of a text or email with nothing guests may see and
    /// no AI photo.
    public const string NothingToSendReason = "Nothing to send: all hidden from guests";

    /// The store of warmed sync manifests — the one place the drain reads an
    /// event's capture settings and branding from.
    private readonly ISyncManifestStore _manifests;
    /// <summary>
    /// Answers which uploads belong to a share's keys and which of them have an AI version.
    /// </summary>
    private readonly ICaptureShareLookup _lookup;
    /// <summary>
    /// Source ids whose AI transform failed; every decision reads them for the row's event.
    /// </summary>
    private readonly ITransformFailureStore _failures;
    private readonly IShareQueueRepository _queue;
    private readonly IUploadQueueRepository _uploads;
    /// <summary>
    /// Sends the plain texts and emails and the AI collection shares.
    /// </summary>
    private readonly IDeviceShareApiClient _api;
    /// <summary>
    /// Asks the cloud how the AI videos of given prints are doing.
    /// </summary>
    private readonly IDeviceAiVideoStatesApiClient _clips;
    /// <summary>
    /// Every "now" in this class comes from here, so tests can move the clock.
    /// </summary>
    private readonly TimeProvider _time;
    private readonly ILogger<CaptureShareSender> _log;

    /// What the cloud has answered about the AI videos, and which events are
    /// being asked about right now.
    private readonly AiVideoAnswers _answers = new();

    /// The asks run in the background; each new one is chained onto the ones
    /// before it so that all of them can be awaited together.
    private readonly object _asksGate = new();
    /// <summary>
    /// Never null; starts completed so that awaiting Asked before any ask returns at once.
    /// </summary>
    private Task _asks = Task.CompletedTask;

    /// The frame of a row that waits for its AI photos.
    public const string AwaitingAi = "awaiting_ai";

    /// The frame of a row that waits for its AI video.
    public const string AwaitingAiVideo = "awaiting_ai_video";

    /// The frame of a row that waits for its event's capture settings.
    public const string AwaitingManifest = "awaiting_manifest";
    /// <summary>
    /// The failure reason of a row whose wait for its event's capture settings is pointless.
    /// </summary>
    public const string SettingsUnavailableReason = "Event settings unavailable";

    /// <summary>
    /// The frame of a row parked until its media finish uploading.
    /// </summary>
    private const string AwaitingUpload = "awaiting_upload";

    public CaptureShareSender(
        ISyncManifestStore manifests,
        ICaptureShareLookup lookup,
        ITransformFailureStore failures,
        IShareQueueRepository queue,
        IUploadQueueRepository uploads,
        IDeviceShareApiClient api,
        IDeviceAiVideoStatesApiClient clips,
        TimeProvider time,
        ILogger<CaptureShareSender> log)
        => (_manifests, _lookup, _failures, _queue, _uploads, _api, _clips, _time, _log)
            = (manifests, lookup, failures, queue, uploads, api, clips, time, log);

    /// Every ask about the AI videos started so far.
    internal Task Asked
    {
        get
        {
            // The chain is swapped under this lock, so a reader sees either the old or the new
            // whole chain.
            lock (_asksGate)
                return _asks;
        }
    }

    /// The pass for one drain tick over one event's participants — it reads the
    /// event's capture settings only when one of the three needs them, and reads
    /// them once.
    public CaptureSharePass Pass(string eventId, bool carryover, CancellationToken ct)
        => new(this, eventId, carryover, () => ReadAsync(eventId, ct), ct);

    /// Read only. The caller parks or fails the row on a bridge.
    internal async Task<CaptureShareBridge> BridgeAsync(CaptureSharePass pass, ShareQueueRow row)
    {
        // Every row of the pass awaits the same read, so the manifest is fetched at most once per
        // pass.
        var read = await pass.SettingsAsync().ConfigureAwait(false);

        if (read.Manifest is not { } manifest)
            return read.GivesUp(row, pass.Carryover, _time.GetUtcNow())
                ? CaptureShareBridge.GiveUp
                : CaptureShareBridge.Advance;

        // Only a wait on uploads can end in a dead bridge; every other decision lets the row
        // advance.
        if (Decide(row, manifest, _time.GetUtcNow()) is not CaptureShareDecision.WaitUpload wait)
            return CaptureShareBridge.Advance;

        // One upload key that can never resolve dooms the whole share, since the wait would never
        // end.
        return wait.Keys.Any(key => _uploads.IsKeyPermanentlyUnresolvable(row.EventId, key))
            ? CaptureShareBridge.FailDead
            : CaptureShareBridge.Advance;
    }

    /// AI can finish after its text's last upload, and a text that waited for
    /// it would otherwise sit out the whole AiOnlyLimit.
    internal async Task<int> ReleaseWaitingAiAsync(CaptureSharePass pass, int max)
    {
        // At most max rows are looked at per call; the rest wait for a later pass.
        var rows = _queue.ListWaitingAi(pass.EventId, max);
        if (rows.Count is 0)
            return 0;

        // The settings are read only when some row waits, so an idle event costs no manifest read.
        var read = await pass.SettingsAsync().ConfigureAwait(false);
        var now = _time.GetUtcNow();
        var released = 0;
        foreach (var row in rows)
        {
            // With no settings, a row stays parked until GivesUp says the wait is pointless, then
            // is released so its claim fails it.
            var waits = read.Manifest is { } manifest
                ? Decide(row, manifest, now) is CaptureShareDecision.WaitAi
                : !read.GivesUp(row, pass.Carryover, now);
            // Counted only when the store moves the row, so a row another worker already moved is
            // not counted twice.
            if (!waits && _queue.MarkQueuedFromWaitingAi(row.Id, now))
                released++;
        }

        if (released > 0)
            _log.LogInformation("Relay: {Released} text(s) or email(s) no longer wait for AI photos (event {EventId})", released, pass.EventId);
        return released;
    }

    /// Releases every `awaiting_ai_video` row of the pass's event that no
    /// longer waits for its clip, paged by keyset, and asks the cloud about the
    /// clips the remaining rows still wait for.
    internal async Task<int> ReleaseWaitingAiVideoAsync(CaptureSharePass pass)
    {
        var now = _time.GetUtcNow();
        var ask = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        CaptureShareRead? read = null;
        var released = 0;
        // Keyset cursor: each page starts after the last row id seen, so rows released mid-loop
        // shift no page.
        var after = 0L;
        while (true)
        {
            var rows = _queue.ListWaitingAiVideo(pass.EventId, after, 50);
            if (rows.Count is 0)
                break;
            // Read once, on the first non-empty page, and reused for every later page.
            read ??= await pass.SettingsAsync().ConfigureAwait(false);
            foreach (var row in rows)
            {
                after = row.Id;
                if (!WaitsForClip(row, read, pass.Carryover, now, ask)
                    && _queue.MarkQueuedFromWaitingAi(row.Id, now))
                    released++;
            }
            // A short page is the last one; a full page of 50 may have more behind it.
            if (rows.Count < 50)
                break;
        }

        if (released > 0)
            _log.LogInformation("Relay: {Released} text(s) or email(s) no longer wait for their AI video (event {EventId})", released, pass.EventId);

        // One ask per pass, for the union of every still-waiting row's prints.
        if (ask.Count > 0)
            AskIfDue(pass.EventId, ask, pass.Cancellation);
        return released;
    }

    private bool WaitsForClip(ShareQueueRow row, CaptureShareRead read, bool carryover, DateTimeOffset now,
        HashSet<string> ask)
    {
        if (read.Manifest is not { } manifest)
            return !read.GivesUp(row, carryover, now);

        // Judged only on answers given since the row was last updated, so an answer it was already
        // parked on doesn't release it again.
        var decision = Decide(row, manifest, now, row.UpdatedAt);
        if (decision is not CaptureShareDecision.WaitAiVideo wait)
            return false;

        // A refused question releases the row; its next claim fails it.
        if (_answers.RefusalOf(row.EventId, wait.PrintIds, row.UpdatedAt) is not null)
            return false;
        // Ordinal-ignore-case set, so a print waited on by several rows is asked about once.
        ask.UnionWith(wait.PrintIds);
        return true;
    }

    private void AskIfDue(string eventId, HashSet<string> printIds, CancellationToken ct)
    {
        var askedAt = _time.GetUtcNow();
        // At most one ask per event runs at a time; a refused start drops this request, and a
        // later tick asks again.
        if (!_answers.TryBeginAsk(eventId, askedAt))
            return;

        // Copied before the background run, since the caller's set is not used past this call.
        var ids = printIds.ToArray();
        lock (_asksGate)
        {
            var previous = _asks;
            // WhenAll keeps every earlier ask in the chain, so Asked covers all asks started, not
            // just the latest.
            _asks = Task.WhenAll(
                previous,
                Task.Run(() => AskAsync(eventId, ids, askedAt, ct), CancellationToken.None));
        }
    }

    private async Task AskAsync(string eventId, string[] ids, DateTimeOffset askedAt, CancellationToken ct)
    {
        try
        {
            // Asked in chunks of 50; a refusal marks only its own chunk's prints.
            foreach (var chunk in ids.Chunk(50))
            {
                var result = await _clips.FetchAsync(eventId, chunk, ct).ConfigureAwait(false);
                switch (result)
                {
                    case AiVideoStatesResult.Ok ok:
                        _answers.Record(eventId, ok.States, askedAt);
                        _log.LogDebug("Relay: the cloud answered for {Answered} of {Asked} AI video(s) (event {EventId})",
                            ok.States.Count, chunk.Length, eventId);
                        break;
                    case AiVideoStatesResult.Refused refused:
                        _answers.Refuse(eventId, chunk, refused.Reason, askedAt);
                        _log.LogWarning("Relay: the cloud refused to say how {Asked} AI video(s) are doing ({Reason}); their texts fail (event {EventId})",
                            chunk.Length, refused.Reason, eventId);
                        break;
                    default:
                        _log.LogInformation("Relay: couldn't ask about the AI videos ({Result}); the texts keep waiting (event {EventId})",
                            result, eventId);
                        if (result is AiVideoStatesResult.NetworkError)
                            return; // still offline — the next tick asks again
                        break;
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Relay: asking about the AI videos failed; the texts keep waiting (event {EventId})", eventId);
        }
        finally
        {
            // Always runs, so the event can be asked about again even after a failure or
            // cancellation.
            _answers.EndAsk(eventId);
        }
    }

    internal async Task<ShareSendResult?> ProcessAsync(CaptureSharePass pass, ShareQueueRow row, CancellationToken ct)
    {
        var now = _time.GetUtcNow();
        var read = await pass.SettingsAsync().ConfigureAwait(false);
        if (read.Manifest is not { } manifest)
        {
            // Without the event's capture settings the text carries no honest
            // card, so it waits for them — unless the wait is pointless, and
            // then it fails instead of parking forever.
            if (read.GivesUp(row, pass.Carryover, now))
            {
                _log.LogWarning("Relay: row {RowId}'s event {EventId} has no capture settings ({Why}); marking failed",
                    row.Id, row.EventId,
                    pass.Carryover ? "stopped event" : read.NoBlock ? "synced with no capture block" : "unreadable since it was queued");
                // Returns null: the row is settled here and there is no send result.
                _queue.MarkFailed(row.Id, SettingsUnavailableReason, now);
                return null;
            }

            _log.LogWarning("Relay: row {RowId} waits for event {EventId}'s capture settings", row.Id, row.EventId);
            // Rearmed without a retry penalty, since the missing settings are not the share's
            // fault.
            _queue.RearmWithoutPenalty(row.Id, now + ShareRelayHostedService.SoftRetryDelay, AwaitingManifest, now);
            return null;
        }

        // On a row already waiting for its clip, MinValue takes in every answer the cloud ever
        // gave.
        var decision = WaitingForClip(row)
            ? // A row that already waited for its AI video is judged on every
              // answer the cloud has given about it; any other row on none.
              Decide(row, manifest, now, clipsSince: DateTimeOffset.MinValue)
            : Decide(row, manifest, now);

        // A row waiting for its AI video is parked, or failed once the cloud
        // has refused to say how the video is doing.
        if (decision is CaptureShareDecision.WaitAiVideo wait)
        {
            HoldForClip(row, wait, now);
            return null;
        }

        // A row that can't be marked as waiting for its AI photos is decided
        // again as one to send now.
        if (decision is CaptureShareDecision.WaitAi
            && !_queue.MarkWaitingAi(row.Id, AwaitingAi, now))
            decision = Decide(row with { SendNow = true }, manifest, now);

        return await ActAsync(row, decision, manifest, now, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Ordinal, matching how the frame is written by MarkWaitingAi.
    /// </summary>
    private static bool WaitingForClip(ShareQueueRow row)
        => row.AiVideo && string.Equals(row.LastError, AwaitingAiVideo, StringComparison.Ordinal);

    private void HoldForClip(ShareQueueRow row, CaptureShareDecision.WaitAiVideo clip, DateTimeOffset now)
    {
        // Already waited once and the cloud refused to say how the video is
        // doing: the text fails.
        if (WaitingForClip(row) && _answers.RefusalOf(row.EventId, clip.PrintIds, DateTimeOffset.MinValue) is { } refused)
        {
            _log.LogWarning("Relay: row {RowId}'s AI video can't be asked about ({Reason}); marking failed", row.Id, refused);
            _queue.MarkFailed(row.Id, refused, now);
            return;
        }

        if (_queue.MarkWaitingAi(row.Id, AwaitingAiVideo, now))
        {
            _log.LogInformation("Relay: row {RowId} waits for its AI video ({Prints})", row.Id, string.Join(',', clip.PrintIds));
            return;
        }

        // The row couldn't be parked; rearm it so its next claim decides again.
        _log.LogError("Relay: row {RowId} couldn't wait for its AI video; it is asked about again at its next claim", row.Id);
        // A null frame: the row goes back to plain queued.
        _queue.RearmWithoutPenalty(row.Id, now + ShareRelayHostedService.SoftRetryDelay, null, now);
    }

    private async Task<ShareSendResult?> ActAsync(
        ShareQueueRow row,
        CaptureShareDecision decision,
        CaptureShareManifest manifest,
        DateTimeOffset now,
        CancellationToken ct)
    {
        switch (decision)
        {
            case CaptureShareDecision.WaitUpload:
                _log.LogInformation("Relay: row {RowId} not all media uploaded yet; flipping to waiting_upload", row.Id);
                // Returns null: the row is parked and nothing is sent.
                _queue.MarkWaitingUpload(row.Id, AwaitingUpload, now);
                return null;
            case CaptureShareDecision.WaitAi wait:
                _log.LogInformation("Relay: row {RowId} waits for its AI photos (until {Until} at the latest)", row.Id, wait.Until);
                // The row was already parked by ProcessAsync; nothing more to do here.
                return null;
            case CaptureShareDecision.NothingToSend:
                _log.LogWarning("Relay: row {RowId} has nothing guests may see and no AI photo; marking failed", row.Id);
                _queue.MarkFailed(row.Id, NothingToSendReason, now);
                return null;
            case CaptureShareDecision.Ai ai:
            {
                WarnDropped(row, ai.Dropped);
                // Email and text share the same fields, and only the request type differs.
                var request = row.Type == ShareQueueType.Email
                    ? (DeviceShareAiCollectionRequest)new DeviceShareAiCollectionEmailRequest(row.EventId, ai.MediaIds, row.Recipient, row.ConsentGiven, row.ConsentText, row.ShareRequestId)
                    : new DeviceShareAiCollectionSmsRequest(row.EventId, ai.MediaIds, row.Recipient, row.ConsentGiven, row.ConsentText, row.ShareRequestId);
                var result = await _api.ShareAiCollectionAsync(request, ct).ConfigureAwait(false);

                // An event with AI off in the cloud still gets its share,
                // decided again without the AI call.
                if (result is ShareSendResult.AiNotEnabled)
                {
                    _log.LogInformation("Relay: row {RowId}'s event has AI off in the cloud; sending the plain share", row.Id);
                    // Decided again with AiCall off, so the AI media drop out; this call can't
                    // return to the AI branch.
                    return await ActAsync(row, Decide(row with { AiCall = false }, manifest, now,
                        WaitingForClip(row) ? DateTimeOffset.MinValue : null), manifest, now, ct).ConfigureAwait(false);
                }
                return result;
            }
            case CaptureShareDecision.Plain plain:
                WarnDropped(row, plain.Dropped);
                return row.Type == ShareQueueType.Email
                    ? await _api.SendEmailAsync(new(row.EventId, plain.MediaIds, row.Recipient, row.ConsentGiven, row.ConsentText, row.ShareRequestId), ct).ConfigureAwait(false)
                    : await _api.SendSmsAsync(new(row.EventId, plain.MediaIds, row.Recipient, row.ConsentGiven, row.ConsentText, row.ShareRequestId), ct).ConfigureAwait(false);
            default:
                // Reached only if a new decision kind is added without a case here.
                throw new InvalidOperationException("Unknown capture share decision " + decision.GetType().Name);
        }
    }

    /// <summary>
    /// clipsSince null means no AI video answers count; the row is judged as if none had arrived.
    /// </summary>
    private CaptureShareDecision Decide(
        ShareQueueRow row,
        CaptureShareManifest manifest,
        DateTimeOffset now,
        DateTimeOffset? clipsSince = null)
    {
        var message = CaptureShareMessage.From(row);
        // The uploads are looked up again at every decision, so a new decision sees uploads that
        // finished since.
        var uploads = _lookup.UploadsForKeys(row.EventId, message.Keys);

        // Only a share that calls AI asks which of its uploads have an AI version.
        var withAiVersion = message.AiCall
            ? _lookup.ParentsWithAiVersion(row.EventId, [.. uploads.Select(upload => upload.CloudMediaId).OfType<string>()])
            : _noParents;

        // A share with an AI video is judged on the cloud's answers about its
        // uploads since clipsSince; without clipsSince, on none.
        var aiVideoStates = !message.AiVideo || clipsSince is not { } since
            ? _noClips
            : _answers.StatesOf(row.EventId, uploads.Select(upload => upload.CloudMediaId).OfType<string>(), since);

        return CaptureShareDecision.Decide(
            message,
            manifest.Branding,
            manifest.Capture,
            uploads,
            withAiVersion,
            _failures.GetFailedSourceIds(row.EventId),
            now,
            aiVideoStates);
    }

    private void WarnDropped(ShareQueueRow row, int dropped)
    {
        // A zero or negative count logs nothing.
        if (dropped > 0)
            _log.LogWarning("Relay: row {RowId} carries {Dropped} more file(s) than one share takes; they are left out", row.Id, dropped);
    }

    /// Once per pass: the capture block and the branding of the event's
    /// warmed sync manifest.
    private async Task<CaptureShareRead> ReadAsync(string eventId, CancellationToken ct)
    {
        SyncManifest? manifest;
        try
        {
            // Cancellation passes through; every other failure reads as unreadable, parking the
            // row rather than failing it.
            manifest = await _manifests.ReadAsync(eventId, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Without the manifest the card can't be proved, so the row waits.
            _log.LogWarning(ex, "Relay: couldn't read event {EventId}'s manifest for its capture texts and emails", eventId);
            return CaptureShareRead.Unreadable;
        }

        if (manifest is null)
            return CaptureShareRead.Unreadable;

        var capture = manifest.Capture;
        // A missing capture block gives up at once, unlike a missing manifest, which may still
        // sync.
        if (capture is null)
            return CaptureShareRead.WithoutBlock;

        // A text's card title comes from the branding, so a manifest without
        // it is as good as unreadable.
        var branding = manifest.Branding;

        return branding is not null
            ? new CaptureShareRead(new CaptureShareManifest(branding, capture))
            : CaptureShareRead.Unreadable;
    }

    /// The empty answer for a share without an AI call, shared by every row.
    private static readonly IReadOnlySet<string> _noParents = new HashSet<string>(StringComparer.Ordinal);

    /// The empty answer for a share judged on no AI video answers.
    private static readonly IReadOnlyDictionary<string, AiVideoState> _noClips
        = new Dictionary<string, AiVideoState>();
}
