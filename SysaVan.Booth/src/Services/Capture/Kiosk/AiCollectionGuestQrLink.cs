using Microsoft.Extensions.Logging;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services.LocalServer.Endpoints;
using SysaVan.Booth.Services.Share;
using SysaVan.Booth.Services.Sync;

namespace SysaVan.Booth.Services.Capture.Kiosk;

/// <summary>
/// The QR link behind the share screen's QR codes for a session with an AI collection: it asks the cloud for a link to that collection and
/// hands back its address on the event's gallery. Without an AI collection, or when the cloud says AI is off, it falls back to the plain
/// share link.
/// </summary>
public sealed class AiCollectionGuestQrLink : IGuestQrLink
{
    private readonly IDeviceShareApiClient _shareApi;
    private readonly ISyncManifestStore _manifests;
    private readonly PlainGuestQrLink _plain;
    private readonly ILogger<AiCollectionGuestQrLink> _log;

    public AiCollectionGuestQrLink(IDeviceShareApiClient shareApi, ISyncManifestStore manifests, PlainGuestQrLink plain,
        ILogger<AiCollectionGuestQrLink> log)
    {
        _shareApi = shareApi;
        _manifests = manifests;
        _plain = plain;
        _log = log;
    }

    /// <inheritdoc />
    public async Task<GuestQrMint> MintAsync(string eventId, GuestQrFiles files, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(eventId);
        ArgumentNullException.ThrowIfNull(files);
        // A session with no AI collection never calls the cloud and goes straight to the plain
        // link.
        if (files.AiCollection is not { } hyphenatedIds)
        {
            return await PlainAsync(eventId, files, ct).ConfigureAwait(false);
        }

        var manifest = await _manifests.ReadAsync(eventId, ct).ConfigureAwait(false);
        var origin = ShareQrEndpoint.TryGetUrlOrigin(manifest?.PublicGalleryUrl);
        // No gallery address yet: offer nothing for now rather than making a link that can't be shown.
        if (origin is null)
        {
            _log.LogDebug("Capture: event {EventId}'s manifest has no gallery address yet for the share screen's QR", eventId);
            return new GuestQrMint(null, Transient: true, AiOff: false);
        }

        var result = await PlainGuestQrLink.CallAsync(
            token => _shareApi.ShareAiCollectionAsync(new DeviceShareAiCollectionQrRequest(eventId, hyphenatedIds), token), ct).ConfigureAwait(false);
        switch (result)
        {
            case ShareSendResult.OkQr ok:
                // The link is the gallery's origin joined to the short code, for example an origin
                // with "/abc123" appended.
                return new GuestQrMint(origin + "/" + ok.ShareShortCode, Transient: false, AiOff: false);
            case ShareSendResult.TransientFailure:
                // A transient failure returns no link but is marked transient so the caller can
                // ask again.
                return new GuestQrMint(null, Transient: true, AiOff: false);
            case ShareSendResult.AiNotEnabled:
                // Off in the cloud while the event still has AI on: once the guest's files are in the gallery the share screen's QR is the plain share.
                if (files.GuestVisible.Count > 0 && !files.GuestVisibleLanded)
                {
                    _log.LogInformation("Capture: event {EventId}'s AI is off in the cloud; the share screen's QR is the plain share once its files have uploaded",
                        eventId);
                    return new GuestQrMint(null, Transient: true, AiOff: true);
                }

                _log.LogInformation("Capture: event {EventId}'s AI is off in the cloud; the share screen's QR is the plain share", eventId);
                // The plain link keeps the AiOff flag so the caller knows AI was turned off in the
                // cloud.
                return await PlainAsync(eventId, files, ct).ConfigureAwait(false) with { AiOff = true };
            default:
                _log.LogWarning("Capture: the cloud made no AI collection link for the share screen's QR of event {EventId} ({Result})", eventId,
                    result.GetType().Name);
                // Any other answer is final: no link, and not worth retrying.
                return new GuestQrMint(null, Transient: false, AiOff: false);
        }
    }

    private async Task<GuestQrMint> PlainAsync(string eventId, GuestQrFiles files, CancellationToken ct)
    {
        // Nothing from the session that guests can see: there is no QR to show.
        if (files.GuestVisible.Count == 0)
        {
            _log.LogInformation("Capture: nothing of event {EventId}'s session shows to guests without the AI call; the share screen shows no QR", eventId);
            return new GuestQrMint(null, Transient: false, AiOff: false);
        }

        return await _plain.MintAsync(eventId, files.GuestVisible, ct).ConfigureAwait(false);
    }
}
