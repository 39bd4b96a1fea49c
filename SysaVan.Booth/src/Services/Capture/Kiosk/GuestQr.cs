using Microsoft.Extensions.Logging;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services.Capture.Session;
using SysaVan.Booth.Services.EventSession;
using SysaVan.Booth.Services.LocalMediaKey;
using SysaVan.Booth.Services.Share;
using SysaVan.Booth.Services.Storage;
using SysaVan.Booth.Services.Sync;
using SysaVan.Booth.Services.Variants;
using System.Data.Common;

namespace SysaVan.Booth.Services.Capture.Kiosk;

/// <param name="Link">The guest link; null while there's none.</param>
/// <param name="Uploading">Whether the files' ids are still being waited on.</param>
public sealed record GuestQrState(string? Link, bool Uploading)
{
    /// <summary>Nothing to show yet: the files' ids aren't known yet.</summary>
    public static readonly GuestQrState Waiting = new(null, true);

    /// <summary>
    /// Nothing to make the QR from: no output to name, a manifest without a capture block, or a
    /// link the platform declined.
    /// </summary>
    public static readonly GuestQrState Nothing = new(null, false);
}

/// <summary>
/// The share-capture screen's guest QR, made from this event's own files: each kept output
/// that surfaces (or, on «AI Call», is a transformed photo) is named by its local media key,
/// and the keys' cloud ids — on «AI Call», the upload-url ids until the cloud has the files —
/// make one guest link.
/// </summary>
public sealed class GuestQr : IDisposable
{
    /// <summary>How often the job looks for the files' cloud ids, while it doesn't have them yet.</summary>
    public static readonly TimeSpan Poll = TimeSpan.FromSeconds(1);

    /// <summary>How long before the link is asked for again, when the platform says to try again.</summary>
    public static readonly TimeSpan Retry = TimeSpan.FromSeconds(5);

    private readonly IEventSessionService _session;
    private readonly ISyncManifestStore _manifests;
    private readonly ILocalMediaKeyComputer _keys;
    private readonly IUploadQueueRepository _uploads;
    private readonly IVariantMediaRepository _variants;
    private readonly IGuestQrLink _link;
    private readonly TimeProvider _time;
    private readonly ILogger<GuestQr> _log;
    private readonly object _gate = new();
    private string? _following;
    private CancellationTokenSource? _job;
    private GuestQrState _state = GuestQrState.Waiting;
    private bool _disposed;
    private Task _settled = Task.CompletedTask;

    public GuestQr(IEventSessionService session, ISyncManifestStore manifests,
        ILocalMediaKeyComputer keys, IUploadQueueRepository uploads, IVariantMediaRepository variants,
        IGuestQrLink link, TimeProvider time, ILogger<GuestQr> log)
    {
        _session = session;
        _manifests = manifests;
        _keys = keys;
        _uploads = uploads;
        _variants = variants;
        _link = link;
        _time = time;
        _log = log;
    }

    /// <summary>The state changed; raised on the job's own thread.</summary>
    public event EventHandler? Changed;

    public GuestQrState State
    {
        get { lock (_gate) return _state; }
    }

    /// <summary>
    /// The last follow's job — <see cref="Task.CompletedTask"/> until one starts. Lets a test
    /// wait the job out instead of polling <see cref="State"/>.
    /// </summary>
    internal Task Settled
    {
        get { lock (_gate) return _settled; }
    }

    /// <summary>
    /// Makes (or keeps, when the same outputs are already being followed) this engine's guest
    /// link, and shows it once the files' ids are known (<see cref="GuestQrState.Waiting"/>
    /// until then). A failure is logged and shows <see cref="GuestQrState.Nothing"/>.
    /// </summary>
    public void Follow(CaptureEngineState engine)
    {
        ArgumentNullException.ThrowIfNull(engine);

        // The kept outputs' paths, joined, name what's being followed.
        var following = engine.Kept
            ? string.Join('|', engine.Outputs.Select(output => output.KeptPath))
            : null;
        var eventId = following is null ? null : _session.CurrentEventId;
        lock (_gate)
        {
            // Paths are compared ignoring case, so the same files named in a different case don't
            // restart the job.
            if (_disposed || string.Equals(following, _following, StringComparison.OrdinalIgnoreCase)) return;
            StopLocked();
            _following = following;
            // With no event running the followed paths are still recorded, so the same outputs
            // won't start a job until they change.
            if (following is null || eventId is null) return;

            var job = new CancellationTokenSource();
            _job = job;
            // The outputs and style are taken here, so the job works on this call's engine values
            // even if the engine moves on.
            var outputs = engine.Outputs;
            var aiStyle = engine.AiStyle;
            _settled = Task.Run(() => MakeAsync(job, eventId, outputs, aiStyle), CancellationToken.None);
        }
    }

    public void Stop()
    {
        lock (_gate) StopLocked();
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            StopLocked();
        }
    }

    private void StopLocked()
    {
        _job?.Cancel();
        _job = null;
        _following = null;
        // Stopping returns the state to Waiting, without raising Changed.
        _state = GuestQrState.Waiting;
    }

    private async Task MakeAsync(CancellationTokenSource job, string eventId,
        IReadOnlyList<CaptureOutput> outputs, string aiStyle)
    {
        var ct = job.Token;
        try
        {
            // Without a capture block in the event's manifest there's nothing to surface.
            var manifest = await _manifests.ReadAsync(eventId, ct).ConfigureAwait(false);
            var capture = manifest?.Capture;
            if (capture is null)
            {
                _log.LogWarning("Capture: event {EventId}'s manifest has no capture block; the share screen shows no QR", eventId);
                Finish(job, GuestQrState.Nothing);
                return;
            }

            var branding = manifest!.Branding;
            var aiCall = branding is not null && CaptureKindRules.UsesAiCall(branding, capture)
                && !string.Equals(aiStyle, "off", StringComparison.Ordinal);
            var named = outputs
                .Where(output => CaptureKindRules.Surfaces(capture, output.Role)
                    || (aiCall && CaptureKindRules.IsTransformedPhoto(branding, capture, output.Role)))
                .ToArray();
            if (named.Length == 0)
            {
                Finish(job, GuestQrState.Nothing);
                return;
            }

            // Visible marks the outputs guests see; the others are named only for the AI
            // collection.
            var visible = named.Select(output => CaptureKindRules.Surfaces(capture, output.Role)).ToArray();
            var keys = new string?[named.Length];
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                for (var i = 0; i < named.Length; i++)
                {
                    // Keys already found are kept, so each pass only retries the files not yet
                    // named.
                    if (keys[i] is not null) continue;
                    var path = named[i].KeptPath;
                    var result = await _keys.ComputeAsync(path, Path.GetDirectoryName(path), ct).ConfigureAwait(false);
                    switch (result)
                    {
                        case LocalMediaKeyResult.Ok ok:
                            keys[i] = ok.LocalMediaKey;
                            break;
                        case LocalMediaKeyResult.UnsupportedExtension unsupported:
                            _log.LogWarning("Capture: the share screen's QR can't name {Path} ({Extension}); it shows no QR",
                                path, unsupported.Extension);
                            Finish(job, GuestQrState.Nothing);
                            return;
                        default:
                            // The file can't be named yet; the next pass tries again.
                            _log.LogDebug("Capture: the share screen's QR can't read {Path} yet ({Result}); trying again",
                                path, result);
                            break;
                    }
                }

                // Files returns null until every needed id is found, and the job keeps polling
                // each second.
                var files = Files(eventId, keys, visible, aiCall);
                if (files is null)
                {
                    await Task.Delay(Poll, _time, ct).ConfigureAwait(false);
                    continue;
                }

                var minted = await _link.MintAsync(eventId, files, ct).ConfigureAwait(false);
                if (minted.Url is { } url)
                {
                    _log.LogInformation("Capture: the share screen's QR is ready ({Files} file(s), AI collection {AiCall})",
                        files.AiCollection?.Count ?? files.GuestVisible.Count, aiCall);
                    // Finish only sets the state if this job is still the current one, so a
                    // replaced job's link is never shown.
                    Finish(job, new GuestQrState(url, false));
                    return;
                }

                if (!minted.TryAgain)
                {
                    Finish(job, GuestQrState.Nothing);
                    return;
                }

                // The platform declined the AI collection: ask again without it, at once while
                // the visible files haven't all got their cloud ids.
                if (minted.AiOff && aiCall)
                {
                    aiCall = false;
                    // The visible files' cloud ids are already all in, so without the AI
                    // collection the link is asked for at once; otherwise the usual wait applies.
                    if (!files.GuestVisibleLanded) continue;
                }

                await Task.Delay(Retry, _time, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Capture: the share screen's QR couldn't be made");
            Finish(job, GuestQrState.Nothing);
        }
        finally
        {
            lock (_gate)
            {
                if (ReferenceEquals(_job, job)) _job = null;
                job.Dispose();
            }
        }
    }

    /// <summary>
    /// The ids the link is made from: each visible file's cloud id, and with
    /// <paramref name="aiCall"/> every named file's cloud id, or else its upload-url id, over
    /// <paramref name="keys"/>/<paramref name="visible"/>. <c>null</c> until those ids are
    /// found.
    /// </summary>
    private GuestQrFiles? Files(string eventId, string?[] keys, bool[] visible, bool aiCall)
    {
        var guestVisible = new List<string>();
        var ai = new List<string>();
        var visibleLanded = true;
        for (var i = 0; i < keys.Length; i++)
        {
            if (!aiCall && !visible[i]) continue;
            if (keys[i] is not { } key) return null;

            var cloud = CloudId(eventId, key);
            // On AI Call a file not yet in the cloud falls back to its upload-url id; without it
            // only a cloud id counts.
            var id = cloud ?? (aiCall ? UploadUrlId(eventId, key) : null);
            if (id is null) return null;

            // The AI list holds every named file; it is only passed on when aiCall is set.
            ai.Add(id);
            if (visible[i])
            {
                guestVisible.Add(id);
                // Landed stays true only when every visible file had a real cloud id, not an
                // upload-url id.
                visibleLanded &= cloud is not null;
            }
        }

        return new GuestQrFiles(guestVisible, aiCall ? ai : null, visibleLanded);
    }

    private string? CloudId(string eventId, string key)
    {
        try
        {
            return ShareCloudMediaIdResolver.Resolve(_uploads, _variants, eventId, key);
        }
        catch (DbException ex)
        {
            _log.LogDebug(ex, "Capture: couldn't look up the upload of {Key}; looking again", key);
            // A database error reads as "not found yet", so the file is simply looked up again on
            // the next pass.
            return null;
        }
    }

    private string? UploadUrlId(string eventId, string key)
    {
        try
        {
            return _uploads.FindUploadUrlMediaId(eventId, key);
        }
        catch (DbException ex)
        {
            _log.LogDebug(ex, "Capture: couldn't look up the upload-url id of {Key}; looking again", key);
            return null;
        }
    }

    private void Finish(CancellationTokenSource job, GuestQrState state)
    {
        lock (_gate)
        {
            // A job that was replaced or stopped changes nothing and raises no event.
            if (!ReferenceEquals(_job, job)) return;
            _state = state;
        }

        try
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Capture: a share screen QR change's handler failed");
        }
    }
}
