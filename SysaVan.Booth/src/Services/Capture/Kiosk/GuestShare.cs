using System.Data.Common;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services.Capture.Session;
using SysaVan.Booth.Services.Capture.Studio;
using SysaVan.Booth.Services.Connectivity;
using SysaVan.Booth.Services.EventSession;
using SysaVan.Booth.Services.LocalMediaKey;
using SysaVan.Booth.Services.Share;
using SysaVan.Booth.Services.Storage;
using SysaVan.Booth.Services.Sync;
using SysaVan.Booth.Services.Upload;

namespace SysaVan.Booth.Services.Capture.Kiosk;

/// <summary>
/// The kiosk's reach into the share queue: when a guest takes a photo away with a mail or a share, the files that carry it are queued for the relay to send, with the consent he had been shown.
/// The files carried are the captures guests may see (<see cref="CaptureKindRules.Surfaces"/>), or all of them where an AI call or an AI video is involved, each named by its local media key.
/// Queueing runs in the background; <see cref="Settled"/> is what waits for every queueing started so far.
/// </summary>
public sealed class GuestShare(
    IEventSessionService session,
    ISyncManifestStore manifests,
    ILocalMediaKeyComputer keys,
    IShareQueueRepository queue,
    IUploadQueuePublisher publisher,
    IShareRelayWaker waker,
    IConnectivityProvider connectivity,
    TimeProvider time,
    ILogger<GuestShare> log)
{
    /// <summary>How long the queueing keeps retrying a file key or the enqueue before it gives up — 2 minutes.</summary>
    public static readonly TimeSpan SendWait = TimeSpan.FromMinutes(2);

    /// <summary>The pause between retries.</summary>
    public static readonly TimeSpan Poll = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Guards only the swap of _settled, so two sends can't both chain onto the same earlier task
    /// and lose one.
    /// </summary>
    private readonly object _gate = new();

    private Task _settled = Task.CompletedTask;

    /// <summary>Completes when every queueing started so far has finished.</summary>
    internal Task Settled
    {
        get
        {
            lock (_gate)
            {
                return _settled;
            }
        }
    }

    /// <summary>
    /// Queues a guest's share in the background, returning at once whether the booth is online now.
    /// </summary>
    /// <param name="consentText">The mail consent the kiosk showed him.</param>
    /// <param name="aiStyle">The AI style he picked; "off" means no AI call.</param>
    /// <param name="aiVideo">The style of the AI video being made, or null where there is none.</param>
    public bool Send(ShareQueueType channel, string recipient, IReadOnlyList<CaptureOutput> outputs, string consentText, string? aiStyle = null, string? aiVideo = null)
    {
        ArgumentNullException.ThrowIfNull(recipient);
        ArgumentNullException.ThrowIfNull(outputs);
        ArgumentNullException.ThrowIfNull(consentText);

        // Read before the event check, so the caller learns the connectivity even when nothing is
        // sent.
        var online = connectivity.IsOnline;

        string? eventId = session.CurrentEventId;
        if (eventId is null)
        {
            log.LogWarning("Capture: a guest's {Channel} came with no event running; nothing is sent", channel);

            // The guest's share is dropped here with only a warning; no queueing starts and
            // Settled is unchanged.
            return online;
        }

        lock (_gate)
        {
            // Read and replaced under the same lock, so every queueing stays in the chain Settled
            // returns.
            Task previous = _settled;

            // Off the caller's thread; each queueing joins the ones before it.
            Task queued = Task.Run(() => SendAsync(eventId, channel, recipient, outputs, consentText, aiStyle, aiVideo), CancellationToken.None);
            // WhenAll faults if any queueing faults, but SendAsync catches everything, so in
            // practice the chain only completes.
            _settled = Task.WhenAll(previous, queued);
        }

        return online;
    }

    private async Task SendAsync(string eventId, ShareQueueType channel, string recipient, IReadOnlyList<CaptureOutput> outputs, string consentText, string? aiStyle, string? aiVideo)
    {
        try
        {
            SyncManifest? manifest = await manifests.ReadAsync(eventId, CancellationToken.None).ConfigureAwait(false);

            SyncCapture? capture = manifest?.Capture;
            if (capture is null)
            {
                log.LogWarning("Capture: event {EventId}'s manifest has no capture block; the guest's {Channel} isn't sent", eventId, channel);

                return;
            }

            // An AI call applies only to a photo the event's branding sends through one, and not where the guest turned the style off.
            bool video = aiVideo is not null;
            // An AI video rules out the AI call; with no branding in the manifest there is no AI
            // call either.
            bool aiCall = !video && (manifest?.Branding is { } branding && CaptureKindRules.UsesAiCall(branding, capture)) && !string.Equals(aiStyle, "off", StringComparison.Ordinal);

            // Copied into an array, so later changes to the caller's list don't reach the
            // background work.
            CaptureOutput[] carried = (aiCall || video) ? [..outputs] : [..outputs.Where(output => CaptureKindRules.Surfaces(capture, output.Role))];

            if (carried.Length == 0)
            {
                log.LogWarning("Capture: nothing of the session shows to guests; the guest's {Channel} isn't sent", channel);

                return;
            }

            string?[] localMediaKeys = await KeysAsync(carried, channel).ConfigureAwait(false);

            // Files that were unsupported or never became readable have a null key and are left
            // out of the share.
            List<string> named = [..localMediaKeys.OfType<string>()];
            if (named.Count == 0)
            {
                log.LogWarning("Capture: none of the session's files could be read; the guest's {Channel} isn't sent", channel);

                return;
            }

            // Keys are joined with commas, so two keyed files give "a,b" in one share row.
            long shareId = await EnqueueAsync(eventId, channel, recipient, string.Join(',', named), consentText, aiCall, video).ConfigureAwait(false);

            log.LogInformation("Capture: the guest's {Channel} of {Files} file(s) is queued (share row {RowId}, AI call {AiCall}, AI video {AiVideo})", channel, named.Count, shareId, aiCall, aiVideo ?? "none");

            // The row is already queued, so failures from here on are only logged and never undo
            // it.
            try
            {
                publisher.Publish(eventId);
            }
            catch (Exception error)
            {
                log.LogWarning(error, "Capture: the guest's {Channel} is queued but the queue's depth wasn't published", channel);
            }

            try
            {
                waker.Wake();
            }
            catch (Exception error)
            {
                log.LogWarning(error, "Capture: the guest's {Channel} is queued but the relay wasn't woken; it goes at its next tick", channel);
            }
        }
        catch (Exception error)
        {
            // Nothing leaves SendAsync, so the chained Settled task never faults from a share.
            log.LogError(error, "Capture: the guest's {Channel} couldn't be queued", channel);
        }
    }

    private async Task<long> EnqueueAsync(string eventId, ShareQueueType channel, string recipient, string localMediaKeys, string consentText, bool aiCall, bool aiVideo)
    {
        // The two-minute window starts here, after key computing, so a share can take up to about
        // four minutes in all.
        DateTimeOffset until = time.GetUtcNow() + SendWait;

        while (true)
        {
            try
            {
                return queue.Enqueue(eventId, channel, recipient, localMediaKeys, consentGiven: true, consentText, time.GetUtcNow(), aiCall, aiVideo);
            }
            catch (DbException error) when (time.GetUtcNow() < until)
            {
                log.LogWarning(error, "Capture: couldn't queue the guest's {Channel} yet; trying again", channel);

                // Delays through the injected TimeProvider, so a test clock drives the retries.
                await Task.Delay(Poll, time).ConfigureAwait(false);
            }
        }
    }

    /// <summary>The local key of each carried file, retrying files that can't be read yet until <see cref="SendWait"/> runs out — none for a file whose extension can't be keyed.</summary>
    private async Task<string?[]> KeysAsync(CaptureOutput[] carried, ShareQueueType channel)
    {
        string?[] found = new string?[carried.Length];
        // Kept apart from found, since an unsupported file is done yet has a null key.
        bool[] done = new bool[carried.Length];

        DateTimeOffset until = time.GetUtcNow() + SendWait;

        while (true)
        {
            for (int i = 0; i < carried.Length; i++)
            {
                if (done[i])
                {
                    continue;
                }

                string path = carried[i].KeptPath;

                // The key is computed against the file's own folder; GetDirectoryName is assumed
                // non-null for a kept path.
                switch (await keys.ComputeAsync(path, Path.GetDirectoryName(path)!, CancellationToken.None).ConfigureAwait(false))
                {
                    case LocalMediaKeyResult.Ok computed:
                        found[i] = computed.LocalMediaKey;
                        done[i] = true;

                        break;

                    case LocalMediaKeyResult.UnsupportedExtension unsupported:
                        log.LogWarning("Capture: the guest's {Channel} can't name {Path} ({Extension}); it goes without it", channel, path, unsupported.Extension);
                        done[i] = true;

                        break;

                    case var other:
                        // Not readable yet; asked again after the next pause.
                        log.LogDebug("Capture: the guest's {Channel} can't read {Path} yet ({Result}); trying again", channel, path, other);

                        break;
                }
            }

            // With every file done the loop ends without waiting for the deadline or a further
            // pause.
            if (done.All(each => each))
            {
                return found;
            }

            // Checked only after a full pass, so each file is tried at least once even when the
            // window has already run out.
            if (time.GetUtcNow() >= until)
            {
                log.LogWarning("Capture: {Files} of the session's files couldn't be read after {Minutes} minutes; the guest's {Channel} goes without them", done.Count(each => !each), SendWait.TotalMinutes, channel);

                return found;
            }

            await Task.Delay(Poll, time).ConfigureAwait(false);
        }
    }
}
