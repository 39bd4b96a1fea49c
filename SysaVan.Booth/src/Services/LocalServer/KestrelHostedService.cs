using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services.Capture;
using SysaVan.Booth.Services.Connectivity;
using SysaVan.Booth.Services.EventSession;
using SysaVan.Booth.Services.LocalMediaKey;
using SysaVan.Booth.Services.LocalServer.Endpoints;
using SysaVan.Booth.Services.Media;
using SysaVan.Booth.Services.OfflineStation;
using SysaVan.Booth.Services.Storage;
using SysaVan.Booth.Services.Sync;
using SysaVan.Booth.Services.Variants;

namespace SysaVan.Booth.Services.LocalServer;

/// <summary>
/// Hosts the station's embedded local-station server (design D5). Runs
/// alongside the existing generic host inside SysaVan.Booth.exe as a
/// <see cref="WebApplication"/> whose routes are registered explicitly as
/// minimal-API handlers. Every dependency the routes need is captured here
/// and either passed into the handlers or registered as singletons.
///
/// Lifecycle: <see cref="StartAsync" /> binds Kestrel to one address per
/// LAN interface and starts the WebApplication;
/// a port-in-use failure rolls the base port forward
/// (<c>LocalServer:Port</c> through <c>+LocalServer:MaxPortFallback</c>),
/// and an all-busy result fails with
/// <see cref="LocalServerPortsBusyException"/> so boot continues cloud-only.
/// While running, bind addresses are polled: on a change the WebApplication
/// is stopped and rebound to the current set, so DHCP renewals, VPN
/// connects and adapter swaps keep stations connecting.
/// <see cref="StopAsync" /> gracefully stops the server;
/// <see cref="DisposeAsync" /> disposes the WebApplication.
/// </summary>
public sealed class KestrelHostedService : IHostedService, IAsyncDisposable
{
    /// <summary>Rate-limiter policy guarding <c>POST /api/station/login</c> (D3). Every login attempt counts against the policy regardless of the PIN — well-formed, malformed or wrong — so the endpoint cannot be scripted past its limit.</summary>
    public const string StationLoginRateLimitPolicy = "station-login";

    /// <summary>The login limiter's fixed-window permit count per client IP per <see cref="StationLoginWindowSeconds"/>. Kept internal so unit tests can verify the limiter refuses past this count without hard-coding the literal in two places.</summary>
    internal const int StationLoginPermitsPerWindow = 5;

    /// <summary>The login limiter's window length, in seconds — paired with <see cref="StationLoginPermitsPerWindow"/> as a single internal calibration point.</summary>
    internal const int StationLoginWindowSeconds = 60;

    private readonly IEventSessionService _session;
    private readonly ISyncManifestStore _manifestStore;
    private readonly IUploadQueueRepository _uploadRepo;
    private readonly IVariantMediaRepository _variantRepo;
    private readonly IShareQueueRepository _shareRepo;
    private readonly IConnectivityProvider _connectivity;
    private readonly IBoothModeStore _modeStore;
    private readonly IInstallIdProvider _installIdProvider;
    private readonly ILanInterfaceResolver _lanResolver;
    private readonly KestrelEndpointInfo _endpointInfo;
    private readonly MediaServerDeps _mediaDeps;
    private readonly ShareServerDeps _shareDeps;
    private readonly PrintServerDeps _printDeps;
    private readonly TimeProvider _time;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _config;
    private readonly Microsoft.Extensions.Logging.ILogger<KestrelHostedService> _logger;
    private readonly Microsoft.Extensions.Logging.ILoggerFactory _loggerFactory;

    private WebApplication? _app;
    private bool _started;
    private Action<MediaAddedEvent>? _mediaAddedHandler;
    private Action<MediaRemovedEvent>? _mediaRemovedHandler;
    private Action<WatchFolderChangedEvent>? _watchFolderChangedHandler;
    private Action<EventRefreshApplied>? _eventUpdatedHandler;

    // Address-change watching. 2 s debounce after a change
    // event; 30 s safety-net poll for adapters whose events don't fire.
    internal static TimeSpan AddressSettleDelay { get; } = TimeSpan.FromSeconds(2);
    internal static TimeSpan AddressPollInterval { get; } = TimeSpan.FromSeconds(30);
    private readonly SemaphoreSlim _bindLock = new(1, 1);
    private volatile bool _stopping;
    private CancellationTokenSource? _watchCts;
    private bool _portsBusyLogged;
    private NetworkAddressChangedEventHandler? _addressChangedHandler;

    public KestrelHostedService(
        IEventSessionService session,
        ISyncManifestStore manifestStore,
        IUploadQueueRepository uploadRepo,
        IVariantMediaRepository variantRepo,
        IShareQueueRepository shareRepo,
        IConnectivityProvider connectivity,
        IBoothModeStore modeStore,
        IInstallIdProvider installIdProvider,
        ILanInterfaceResolver lanResolver,
        KestrelEndpointInfo endpointInfo,
        MediaServerDeps mediaDeps,
        ShareServerDeps shareDeps,
        PrintServerDeps printDeps,
        TimeProvider time,
        Microsoft.Extensions.Configuration.IConfiguration config,
        Microsoft.Extensions.Logging.ILogger<KestrelHostedService> logger,
        Microsoft.Extensions.Logging.ILoggerFactory loggerFactory)
    {
        _session = session;
        _manifestStore = manifestStore;
        _uploadRepo = uploadRepo;
        _variantRepo = variantRepo;
        _shareRepo = shareRepo;
        _connectivity = connectivity;
        _modeStore = modeStore;
        _installIdProvider = installIdProvider;
        _lanResolver = lanResolver;
        _endpointInfo = endpointInfo;
        _mediaDeps = mediaDeps;
        _shareDeps = shareDeps;
        _printDeps = printDeps;
        _time = time;
        _config = config;
        _logger = logger;
        _loggerFactory = loggerFactory;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // StartAsync is idempotent: a second call on a running service returns without binding
        // again or adding a second address watcher.
        if (_started) return;

        // Cleared on every start so a service that was stopped and then started again is not
        // short-circuited by the checks in CheckAddressesAsync.
        _stopping = false;

        var lanIps = _lanResolver.GetLanInterfaces();
        if (lanIps.Count == 0)
        {
            // Station booted with Wi-Fi off / no LAN adapter up. The booth
            // continues cloud-only; the address watcher starts the listener
            // when a LAN address appears.
            _logger.LogWarning("LocalServer: no LAN interfaces are up (Wi-Fi off? all adapters disabled?). Booth continues cloud-only; the listener starts when a LAN address appears.");
        }
        else
        {
            // A previous boot's bind must never outlive it: a restarted host
            // that rolled to a higher port would otherwise advertise the old
            // port for the rest of the session.
            _endpointInfo.Reset();
            if (!await TryBindAsync(lanIps, cancellationToken).ConfigureAwait(false))
            {
                var busy = PortsBusyMessage(lanIps);
                _logger.LogError("{Message}", busy);
                // Reads the same keys and defaults as TryBindAsync, so the exception reports the
                // exact range that was tried. With the defaults that is 8080 through 8090.
                var basePort = _config.GetValue<int>("LocalServer:Port", 8080);
                var maxFallback = _config.GetValue<int>("LocalServer:MaxPortFallback", 10);
                throw new LocalServerPortsBusyException(busy, basePort, basePort + maxFallback);
            }
        }

        // _started is set even when no interface was bound. The watcher started on the next line
        // is what brings the listener up once a LAN address appears.
        _started = true;
        StartWatchingAddresses();
    }

    /// <summary>
    /// Builds and starts a WebApplication bound to <paramref name="lanIps"/>,
    /// starting at the configured base port and rolling forward through
    /// <c>LocalServer:MaxPortFallback</c> candidate ports on a port-in-use
    /// failure. Publishes the winner to <see cref="KestrelEndpointInfo"/> and
    /// subscribes the SignalR bridges. Returns <c>false</c> when every
    /// candidate is busy; non-port-in-use failures propagate.
    /// </summary>
    private async Task<bool> TryBindAsync(
        IReadOnlyList<IPAddress> lanIps, CancellationToken cancellationToken)
    {
        var basePort = _config.GetValue<int>("LocalServer:Port", 8080);
        var maxFallback = _config.GetValue<int>("LocalServer:MaxPortFallback", 10);

        // The loop bound is inclusive, so maxFallback + 1 ports are tried. With base 8080 and
        // fallback 10, attempts 0..10 try ports 8080..8090.
        for (var attempt = 0; attempt <= maxFallback; attempt++)
        {
            var candidatePort = basePort + attempt;
            WebApplication candidate;
            try
            {
                // A build failure is not a port conflict, so it aborts the whole sequence instead
                // of rolling to the next port.
                candidate = BuildWebApplication(lanIps, candidatePort);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "LocalServer: failed to build WebApplication on port {Port}; aborting bind sequence", candidatePort);
                throw;
            }

            try
            {
                await candidate.StartAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (IOException ex) when (IsPortInUse(ex))
            {
                _logger.LogInformation(
                    "LocalServer: port {Port} is in use (attempt {Attempt}/{Max}); rolling forward",
                    candidatePort, attempt + 1, maxFallback + 1);
                // The failed candidate is disposed before the next attempt. Every attempt builds a
                // fresh WebApplication, so this one is never reused.
                await SafeDisposeCandidateAsync(candidate).ConfigureAwait(false);
                continue;
            }
            catch (SocketException ex) when (IsPortInUse(ex))
            {
                _logger.LogInformation(
                    "LocalServer: port {Port} is in use (attempt {Attempt}/{Max}); rolling forward",
                    candidatePort, attempt + 1, maxFallback + 1);
                await SafeDisposeCandidateAsync(candidate).ConfigureAwait(false);
                continue;
            }
            catch
            {
                // Any other start failure still disposes the candidate before rethrowing, so a
                // half-started app is not left holding resources.
                await SafeDisposeCandidateAsync(candidate).ConfigureAwait(false);
                throw;
            }

            // Ordering matters here. _app is assigned first, then the endpoint is published, then
            // the bridges are attached, all only after StartAsync succeeded. A failed attempt
            // therefore never becomes visible to readers or event sources.
            _app = candidate;
            // Publish ONLY once listening: the endpoint is the sole source of
            // the advertised URL and may be read from the UI thread at any
            // moment.
            _endpointInfo.MarkListening(candidatePort, lanIps);
            // The hub context is resolved from this app's own service provider, so the bridges
            // must be re-subscribed after every rebind.
            SubscribeBridges(_app);

            _logger.LogInformation(
                "LocalServer: listening on {Addresses} port {Port} ({InterfaceCount} LAN interface(s))",
                string.Join(", ", lanIps.Select(ip => ip.ToString())), candidatePort, lanIps.Count);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Operator-facing message for the documented last failure state (every
    /// fallback port busy): names the tried range and the remedy. The station
    /// still boots cloud-only.
    /// </summary>
    private string PortsBusyMessage(IReadOnlyList<IPAddress> lanIps)
    {
        var basePort = _config.GetValue<int>("LocalServer:Port", 8080);
        var maxFallback = _config.GetValue<int>("LocalServer:MaxPortFallback", 10);
        // The count includes the base port. Base 8080 with fallback 10 reports "all 11 ports in
        // [8080, 8090]".
        return $"LocalServer: all {maxFallback + 1} ports in [{basePort}, {basePort + maxFallback}] are in use on " +
               $"{string.Join(", ", lanIps.Select(ip => ip.ToString()))}. " +
               "Stop the conflicting process or set LocalServer:Port to a free range.";
    }

    /// <summary>
    /// Wires the media feed, removal tombstones and event refresh signal into
    /// the running app's SignalR hub. Called after a candidate WebApplication
    /// has started so the hub context resolves against its service provider.
    /// </summary>
    private void SubscribeBridges(WebApplication app)
    {
        var hubContext = app.Services.GetRequiredService<IHubContext<MediaHub>>();

        // Live broadcasts of newly added media.
        _mediaAddedHandler = (e) => OnMediaAdded(hubContext, e);
        // Each handler is kept in a field so UnsubscribeBridges can detach exactly this delegate
        // instance later.
        _mediaDeps.Feed.Added += _mediaAddedHandler;

        // is-removed: a station delete broadcasts MediaRemoved so guests drop
        // the tile.
        _mediaRemovedHandler = (e) => OnMediaRemoved(hubContext, e);
        _mediaDeps.Feed.Removed += _mediaRemovedHandler;

        // Active watch-folder change -> the PhotoBooth app switches its
        // capture source live.
        _watchFolderChangedHandler = (e) => OnWatchFolderChanged(hubContext, e);
        _mediaDeps.Feed.WatchFolderChanged += _watchFolderChangedHandler;

        // Dashboard event push: when the background EventRefreshSignal applies
        // a fresh event, tell open guest tabs to re-fetch /api/event so the
        // redemption gate flips from inactive to active without a reload.
        var refreshSignal = _mediaDeps.EventRefresh;
        // The refresh signal is optional. When it is absent, no EventUpdated messages are ever
        // sent.
        if (refreshSignal is not null)
        {
            _eventUpdatedHandler = (e) => OnEventUpdated(hubContext, e);
            refreshSignal.Applied += _eventUpdatedHandler;
        }
    }

    /// <summary>
    /// Unsubscribes the bridge handlers from the outer singletons. Called prior
    /// to app shutdown (rebind or stop) so a stranded handler cannot reach the
    /// stopped WebApplication.
    /// </summary>
    private void UnsubscribeBridges()
    {
        if (_mediaAddedHandler is not null)
        {
            // Unsubscribe failures are swallowed so that one bad detach cannot block the rest of
            // the teardown.
            try { _mediaDeps.Feed.Added -= _mediaAddedHandler; }
            catch { }
            _mediaAddedHandler = null;
        }
        if (_mediaRemovedHandler is not null)
        {
            try { _mediaDeps.Feed.Removed -= _mediaRemovedHandler; }
            catch { }
            _mediaRemovedHandler = null;
        }
        if (_watchFolderChangedHandler is not null)
        {
            try { _mediaDeps.Feed.WatchFolderChanged -= _watchFolderChangedHandler; }
            catch { }
            _watchFolderChangedHandler = null;
        }
        if (_eventUpdatedHandler is not null)
        {
            var refreshSignal = _mediaDeps.EventRefresh;
            // If the refresh signal is null at detach time, the handler field is left set rather
            // than cleared.
            if (refreshSignal is not null)
            {
                try { refreshSignal.Applied -= _eventUpdatedHandler; }
                catch { }
                _eventUpdatedHandler = null;
            }
        }
    }

    /// <summary>
    /// Watches for LAN address changes while the listener is running and
    /// schedules a check on each event, with a periodic safety-net poll for
    /// adapters whose change events don't fire. Both paths
    /// converge in <see cref="CheckAddressesAsync"/>.
    /// </summary>
    private void StartWatchingAddresses()
    {
        // The previous source is disposed before it is replaced. Each watch session owns its own
        // token.
        _watchCts?.Dispose();
        var watchCts = new CancellationTokenSource();
        _watchCts = watchCts;
        var ct = watchCts.Token;

        try
        {
            // The returned task is discarded because the event handler is synchronous.
            // CheckAfterSettleAsync swallows its own cancellation.
            _addressChangedHandler = (_, _) => _ = CheckAfterSettleAsync(ct);
            NetworkChange.NetworkAddressChanged += _addressChangedHandler;
        }
        catch (Exception ex)
        {
            // e.g. the platform can't register the watcher; the poll still
            // covers the rebind.
            _logger.LogWarning(ex, "LocalServer: couldn't watch for address changes; checking every {Seconds}s instead", AddressPollInterval.TotalSeconds);
        }

        // The loop is started with CancellationToken.None so it is always scheduled. Its exit is
        // driven by ct inside PollAddressesAsync.
        _ = Task.Run(() => PollAddressesAsync(ct), CancellationToken.None);
    }

    /// <summary>Detaches the address-change watcher; safe to call repeatedly.</summary>
    private void StopWatchingAddresses()
    {
        // Interlocked.Exchange guarantees the handler is detached at most once, even if StopAsync
        // and DisposeAsync both call this method.
        var handler = Interlocked.Exchange(ref _addressChangedHandler, null);
        if (handler is not null)
        {
            try { NetworkChange.NetworkAddressChanged -= handler; } catch { }
        }
        // ObjectDisposedException is expected when DisposeAsync has already disposed the source.
        try { _watchCts?.Cancel(); } catch (ObjectDisposedException) { }
    }

    private async Task CheckAfterSettleAsync(CancellationToken ct)
    {
        try
        {
            // The delay gives the adapter time to finish changing before the check runs. Several
            // events inside the delay each schedule their own check, and the lock serialises them.
            await Task.Delay(AddressSettleDelay, _time, ct).ConfigureAwait(false);
            await CheckAddressesAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
    }

    private async Task PollAddressesAsync(CancellationToken ct)
    {
        try
        {
            using var timer = new PeriodicTimer(AddressPollInterval, _time);
            // The first check waits a full interval. The change event and the initial bind cover
            // startup.
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
                await CheckAddressesAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Compares the current LAN addresses to the bound set and rebinds when
    /// they differ. Idempotent: a check that finds no change does nothing.
    /// Internal so the boundary tests can drive it deterministically instead
    /// of racing the OS change events.
    /// </summary>
    internal async Task CheckAddressesAsync(CancellationToken ct = default)
    {
        // This is a cheap early exit without the lock. The _stopping state is checked again once
        // the lock is held.
        if (_stopping || !_started) return;

        try { await _bindLock.WaitAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }

        try
        {
            // StopAsync may have set _stopping while this check was waiting for the lock.
            if (_stopping) return;

            var current = _lanResolver.GetLanInterfaces();
            var bound = _endpointInfo.BoundAddresses;

            // Same IPs in the same order => nothing changed. A reordering is
            // rare and only costs a harmless rebind.
            if (current.SequenceEqual(bound)) return;

            _logger.LogInformation(
                "LocalServer: LAN addresses changed ({Old} -> {New}); rebinding",
                bound.Count == 0 ? "none" : string.Join(", ", bound.Select(ip => ip.ToString())),
                current.Count == 0 ? "none" : string.Join(", ", current.Select(ip => ip.ToString())));

            // Stop the previous app before rebinding so the new bind does not
            // race the old listener for the same port.
            await ReleaseAppAsync().ConfigureAwait(false);

            // With no addresses the listener stays stopped. A later check sees a non-empty set
            // that differs from the empty bound set, and binds again.
            if (current.Count == 0)
            {
                _logger.LogWarning("LocalServer: no LAN interfaces are up; listener stopped until one appears");
                return;
            }

            if (_stopping) return; // host shutdown raced the check

            // A rebind rolls from the configured base port again, so a station that had rolled
            // forward returns to its base port once that port is free.
            if (await TryBindAsync(current, ct).ConfigureAwait(false))
            {
                // Resetting the flag lets the next all-busy streak log one full error again.
                _portsBusyLogged = false;
                return;
            }

            // Only the first failure in a streak is logged as an error. The poll retries every
            // interval, and repeats are logged at debug level.
            if (!_portsBusyLogged)
            {
                _portsBusyLogged = true;
                _logger.LogError("{Message} Retrying every {Seconds}s.",
                    PortsBusyMessage(current), AddressPollInterval.TotalSeconds);
            }
            else
            {
                _logger.LogDebug("LocalServer: ports still busy; retrying");
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Host shutdown cancelled an in-flight check.
        }
        catch (Exception ex)
        {
            // Never let a failed rebind take down the periodic loop; the next
            // change event or poll tries again.
            _logger.LogError(ex, "LocalServer: rebind failed; retrying on the next check");
        }
        finally
        {
            // Every path that reaches the try block holds the lock. A cancelled wait returns
            // before the try, so it never releases a lock it does not own.
            _bindLock.Release();
        }
    }

    /// <summary>
    /// Stops and disposes the current app. The published endpoint is cleared
    /// first; the stop is bounded by <see cref="_rebindStopTimeout"/>.
    /// </summary>
    private async Task ReleaseAppAsync()
    {
        // The bridges are detached before the app is stopped, so no broadcast targets a hub that
        // is shutting down.
        UnsubscribeBridges();

        var app = _app;
        _app = null;
        // The endpoint is cleared before the stop, because an app being torn down must no longer
        // be advertised.
        _endpointInfo.Reset();
        if (app is null)
        {
            return;
        }

        // The stop is bounded by the 5 s timeout. A stuck shutdown cannot hold _bindLock
        // indefinitely and stall later checks or StopAsync.
        using (var stopCts = new CancellationTokenSource(_rebindStopTimeout))
        {
            try { await app.StopAsync(stopCts.Token).ConfigureAwait(false); }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "LocalServer: error stopping the old listener during rebind; continuing");
            }
        }

        // The app is disposed even when the stop threw or timed out.
        await SafeDisposeCandidateAsync(app).ConfigureAwait(false);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // _stopping is set before anything else so any queued or running check bails out at its
        // next test.
        _stopping = true;
        StopWatchingAddresses();

        // If a rebind is in flight, wait (bounded by the rebind stop timeout
        // and the caller's token) for it to finish rather than skipping the
        // teardown entirely. On timeout the rebind keeps running and may leave
        // a stranded WebApplication if it completes after our return;
        // DisposeAsync is the last guard.
        bool locked = false;
        // The wait is bounded by 5 s or the caller's token. If the lock is not acquired, teardown
        // proceeds without it, and the release in finally is skipped.
        try { locked = await _bindLock.WaitAsync(_rebindStopTimeout, cancellationToken).ConfigureAwait(false); }
        catch (OperationCanceledException) { }

        try
        {
            UnsubscribeBridges();

            // There is nothing to stop when no bind ever succeeded, for example with no LAN or
            // after a rebind released the app.
            if (_app is null)
            {
                _started = false;
                return;
            }

            try
            {
                // The caller's token is passed through, so the host's shutdown deadline also
                // bounds this stop.
                await _app.StopAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Don't let a stuck shutdown take the host down with it; log
                // and proceed so the host's own StopAsync can complete.
                _logger.LogWarning(ex, "LocalServer: error during Kestrel shutdown; continuing host stop");
            }

            // Only after the app has actually stopped do we drop the published
            // endpoint, so EventEndpoint readers never see a dangling Token or
            // Port mid-shutdown.
            _endpointInfo.Reset();
            _started = false;
        }
        finally
        {
            if (locked) _bindLock.Release();
        }
    }

    /// <summary>
    /// Forwards a media-feed event to connected SignalR clients after the
    /// gates: a locally removed key is suppressed, the current manifest's
    /// visibility must admit the piece, and a variant is only broadcast while
    /// its parent is still in the current watch folder. Suppressed pieces emit
    /// no SignalR message. Runs on a background task and never throws out of
    /// the event handler.
    /// </summary>
    private void OnMediaAdded(IHubContext<MediaHub> hubContext, MediaAddedEvent e)
    {
        // The broadcast is offloaded to the thread pool so the feed's publisher is never blocked
        // by a manifest read or a SignalR send.
        _ = Task.Run(async () =>
        {
            try
            {
                // Station deletes win over the visibility policy: a removed key
                // refuses first, even when the last manifest still showed it.
                if (_mediaDeps.Removed?.AnyRemoved(e.EventId, [e.LocalMediaKey]) == true)
                {
                    _logger.LogDebug("MediaHub: suppressed MediaAdded for {Key} (removed on the dashboard)", e.LocalMediaKey);
                    return;
                }

                // Per-event manifest read: the policy sees the live manifest
                // values, not a subscription-time snapshot.
                var visibility = await StationFeed.ReadAsync(_manifestStore, e.EventId, CancellationToken.None).ConfigureAwait(false);
                if (!visibility.ShouldBroadcast(e.LocalMediaKey, e.CaptureKind, e.AiStyle))
                {
                    _logger.LogDebug("MediaHub: suppressed MediaAdded for {Key} (visibility {Visibility}, capture kind {CaptureKind})", e.LocalMediaKey, visibility.Visibility, e.CaptureKind);
                    return;
                }

                // A non-null row marks the key as a variant. Base media skips the watch-folder
                // check.
                var variantRow = _variantRepo.TryGetByKey(e.EventId, e.LocalMediaKey);

                if (variantRow is not null)
                {
                    // A variant additionally requires its parent to still be in
                    // the CURRENT watch folder.
                    var wf = _session.CurrentWatchFolder;
                    // With no current watch folder, every variant is suppressed.
                    if (wf is null || !_variantRepo.IsParentInWatchFolder(e.EventId, variantRow.ParentMediaId, wf))
                    {
                        _logger.LogDebug("MediaHub: suppressed MediaAdded for {Key} (source not in the current watch folder)", e.LocalMediaKey);
                        return;
                    }
                }

                var summary = new MediaSummary(
                    LocalMediaKey: e.LocalMediaKey,
                    ContentType: e.ContentType,
                    FileSizeBytes: e.FileSizeBytes,
                    CreatedAt: e.Timestamp,
                    Status: "queued",
                    Width: e.Width,
                    Height: e.Height,
                    Blurhash: e.Blurhash);

                await hubContext.Clients.All.SendAsync("MediaAdded", summary).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "MediaHub: failed to broadcast MediaAdded for {EventId}/{Key}", e.EventId, e.LocalMediaKey);
            }
        });
    }

    /// <summary>
    /// Forwards a media-removal event to connected SignalR clients. Gated to
    /// the CURRENT event: a late removal landing at a lingering photos page
    /// that still holds the deleted event's keys must not yank live tiles
    /// after a switch to another event.
    /// </summary>
    private void OnMediaRemoved(IHubContext<MediaHub> hubContext, MediaRemovedEvent e)
    {
        // The event id is checked synchronously when the event is raised, before any work is
        // queued. When there is no current event, the removal is never broadcast.
        if (!string.Equals(_session.CurrentEventId, e.EventId, StringComparison.Ordinal)) return;
        _ = Task.Run(async () =>
        {
            try
            {
                await hubContext.Clients.All.SendAsync("MediaRemoved", e).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "MediaHub: failed to broadcast MediaRemoved for {EventId}/{Key}", e.EventId, e.LocalMediaKey);
            }
        });
    }

    /// <summary>
    /// Returns a tombstone response (404 <c>media_removed</c>) when ANY of
    /// <paramref name="keys"/> is locally removed in the current event, else
    /// null. Guards the share, edit and download endpoints (is-removed spec)
    /// before their handlers run.
    /// </summary>
    private IResult? RefuseRemoved(IEnumerable<string?>? keys)
    {
        var removed = _mediaDeps.Removed;
        var eventId = _session.CurrentEventId;
        // A missing removed-key store, a missing current event or a null key list means nothing
        // can be refused, so the handler runs.
        if (removed is null || eventId is null || keys is null) return null;
        // OfType<string> drops null keys. If only nulls were supplied, the request is not refused.
        var keyArray = keys.OfType<string>().ToArray();
        if (keyArray.Length == 0 || !removed.AnyRemoved(eventId, keyArray)) return null;
        // The tombstone is a 404 with a JSON body {"error": "media_removed"}. This lets clients
        // tell a removed key apart from a plain 404.
        return Results.Json(new RemovedResponse("media_removed"), LocalServerJsonOptions.Default, null, 404);
    }

    /// <summary>
    /// Forwards a watch-folder change to connected SignalR clients. The
    /// PhotoBooth app switches its capture source instantly instead of
    /// polling.
    /// </summary>
    private void OnWatchFolderChanged(IHubContext<MediaHub> hubContext, WatchFolderChangedEvent e)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                await hubContext.Clients.All
                    .SendAsync("WatchFolderChanged", e)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "MediaHub: failed to broadcast WatchFolderChanged for {EventId}", e.EventId);
            }
        });
    }

    /// <summary>
    /// Forwards a background "event updated" notice (from
    /// <see cref="EventRefreshSignal"/>) to connected SignalR clients. Like the
    /// other bridges, a broadcast failure never takes the signal down.
    /// </summary>
    private void OnEventUpdated(IHubContext<MediaHub> hubContext, EventRefreshApplied e)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                await hubContext.Clients.All.SendAsync("EventUpdated", e.EventId).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "MediaHub: failed to broadcast EventUpdated for {EventId}", e.EventId);
            }
        });
    }

    public async ValueTask DisposeAsync()
    {
        StopWatchingAddresses();
        // The source is disposed only after Cancel, so the watch loops observe cancellation before
        // their token's source goes away.
        _watchCts?.Dispose();

        if (_app is not null)
        {
            // Only the app is disposed here. StopAsync is not called again, so a host that skipped
            // StopAsync relies on DisposeAsync to release the listener.
            try { await _app.DisposeAsync().ConfigureAwait(false); }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "LocalServer: error disposing WebApplication");
            }
            _app = null;
        }
    }

    /// <summary>
    /// Builds a new local-station <see cref="WebApplication"/> bound to
    /// <paramref name="lanIps"/> at <paramref name="port"/>, including the full
    /// endpoint and hub registration. Does not start it. Each bind attempt in
    /// <see cref="TryBindAsync"/> creates a fresh build (a disposed
    /// WebApplication cannot be reused), and the address watcher's rebind
    /// rebuilds against the CURRENT enumeration and rolls from the configured
    /// base port — a station stuck rolled forward moves back once its old
    /// port frees.
    /// </summary>
    private WebApplication BuildWebApplication(IReadOnlyList<IPAddress> lanIps, int port)
    {
        // CreateBuilder is called fresh on each attempt. Builder state is never shared between
        // candidates.
        var builder = WebApplication.CreateBuilder();

        // Replace ASP.NET Core's default logging providers with a forwarding
        // ILoggerProvider that routes every entry to the OUTER (Microsoft.
        // Extensions.Logging.ILoggerFactory) singleton, which is backed by
        // Serilog. Without this, endpoint and broadcast warnings inside the
        // inner app would only reach the default console sink.
        builder.Logging.ClearProviders();
        builder.Logging.AddProvider(new ForwardingLoggerProvider(_loggerFactory));
        builder.WebHost.ConfigureKestrel(opts =>
        {
            foreach (var ip in lanIps)
            {
                // Kestrel listens only on the given LAN addresses and this port. Loopback is
                // reachable only if the resolver lists it.
                opts.Listen(ip, port);
            }
        });

        builder.Services.AddSignalR();

        // Services the middleware and hub consume.
        builder.Services.AddSingleton<IStationSessionStore>(_mediaDeps.SessionStore);
        builder.Services.AddSingleton<IBoothModeStore>(_modeStore);
        builder.Services.AddSingleton<IEventSessionService>(_session);

        // Per-IP rate limiter on /api/station/login (D3). A fixed window per
        // client IP refuses further attempts inside a minute instead of
        // letting someone walk the ~10 000 candidate PINs of a (machineId,
        // eventId) pair.
        builder.Services.AddRateLimiter(options =>
        {
            options.AddPolicy(StationLoginRateLimitPolicy, context =>
                RateLimitPartition.GetFixedWindowLimiter(
                    context.Connection.RemoteIpAddress?.ToString() ?? "unknown",
                    _ => new FixedWindowRateLimiterOptions
                    {
                        PermitLimit = StationLoginPermitsPerWindow,
                        Window = TimeSpan.FromSeconds(StationLoginWindowSeconds),
                        QueueLimit = 0,
                        AutoReplenishment = true,
                    }));
            options.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
        });

        var app = builder.Build();

        // Middleware registration. The station-session lazy restore runs
        // early so every handler that reads DI-resolved session state sees it
        // hydrated by its first call. WebApplication adds routing ahead of
        // this pipeline, so the rate limiter sees the selected endpoint's
        // policy metadata.
        app.UseMiddleware<StationSessionMiddleware>();
        // UseRateLimiter runs after the session middleware. The restore therefore runs even for
        // login requests that are then rejected.
        app.UseRateLimiter();

        // ---- Explicit endpoint registration ----
        // Each endpoint is a static handler backed by explicit services
        // captured by a lambda.

        app.MapGet("/api/status", (CancellationToken ct) =>
            StatusEndpoint.HandleAsync(
                _session, _uploadRepo, _shareRepo, _connectivity, _modeStore,
                _manifestStore, _installIdProvider, _printDeps.PrintQueue,
                _printDeps.PrinterConfigs, _shareDeps.SettingsStore, ct,
                _mediaDeps.TrialWatermark));

        app.MapGet("/api/credentials", () =>
            CredentialsEndpoint.Handle(_modeStore, _session));

        app.MapGet("/api/event", (CancellationToken ct) =>
            EventEndpoint.HandleAsync(_session, _manifestStore, _endpointInfo, _installIdProvider, _modeStore, ct));

        app.MapGet("/api/media", (int? start, int? end, CancellationToken ct) =>
            MediaListEndpoint.HandleAsync(_session, _uploadRepo, _variantRepo, _manifestStore, _config, start, end, ct));

        app.MapGet("/api/media/count", (CancellationToken ct) =>
            MediaCountEndpoint.HandleAsync(_session, _uploadRepo, _variantRepo, _manifestStore, ct));

        // Media routes accept base keys and variant keys only; anything else
        // is a 404 before any lookup.
        app.MapGet("/api/media/{localMediaKey}/file", (HttpContext ctx, string localMediaKey, CancellationToken ct) =>
        {
            // The key's shape is checked before the tombstone lookup, so malformed keys never
            // reach the removed store or the repositories.
            if (!IsMediaPath(localMediaKey))
                return Task.FromResult(Results.NotFound());
            // Tombstone wins: a removed key 404s even while the outbox still
            // holds the bytes.
            var removedResult = RefuseRemoved([localMediaKey]);
            if (removedResult is not null) return Task.FromResult(removedResult);
            return MediaFileEndpoint.HandleAsync(_session, _uploadRepo, _variantRepo, ctx, localMediaKey, _mediaDeps.TrialWatermark, _mediaDeps.TrialStamps, ct);
        });

        app.MapGet("/api/media/{localMediaKey}/thumbnail", (HttpContext ctx, string localMediaKey, CancellationToken ct) =>
        {
            if (!IsMediaPath(localMediaKey))
                return Task.FromResult(Results.NotFound());
            var removedResult = RefuseRemoved([localMediaKey]);
            if (removedResult is not null) return Task.FromResult(removedResult);
            return MediaThumbnailEndpoint.HandleAsync(_session, _uploadRepo, _variantRepo, _mediaDeps.ThumbnailGenerator, _mediaDeps.Paths, ctx, localMediaKey, ct, _mediaDeps.TrialWatermark, _mediaDeps.TrialStamps);
        });

        app.MapGet("/api/branding/{logicalName}", (HttpContext ctx, string logicalName, CancellationToken ct) =>
            BrandingAssetEndpoint.HandleAsync(_session, _manifestStore, ctx, logicalName, ct));

        app.MapGet("/api/stickers/{id}", (HttpContext ctx, string id) =>
            StickerEndpoint.Handle(_session, _manifestStore, ctx, id));

        app.MapHub<MediaHub>("/hubs/media");

        // Guest station takeover: POST /api/station/login gates PIN entry. The
        // rate-limit policy (5 / 60 s per client IP, added above) pre-empts
        // scripted PIN walking before the handler runs.
        app.MapPost("/api/station/login", (StationLoginRequest? request, CancellationToken ct) =>
            StationLoginEndpoint.HandleAsync(_mediaDeps.SessionStore, _shareDeps.SettingsStore, _session, request, ct))
            .RequireRateLimiting(StationLoginRateLimitPolicy);

        // Guest-on-LAN share requests. Each is refused with a tombstone when
        // any of its keys was removed locally.

        app.MapPost("/api/share/sms", (LocalShareSmsRequest? request, CancellationToken ct) =>
        {
            var removedResult = RefuseRemoved(request?.LocalMediaKeys);
            return removedResult is not null
                ? Task.FromResult(removedResult)
                : ShareSmsEndpoint.HandleAsync(
                    _session, _manifestStore, _shareRepo, _shareDeps.Publisher, _shareDeps.ShareWaker, _time, request, ct);
        });

        app.MapPost("/api/share/email", (LocalShareEmailRequest? request, CancellationToken ct) =>
        {
            var removedResult = RefuseRemoved(request?.LocalMediaKeys);
            return removedResult is not null
                ? Task.FromResult(removedResult)
                : ShareEmailEndpoint.HandleAsync(
                    _session, _manifestStore, _shareRepo, _shareDeps.Publisher, _shareDeps.ShareWaker, _time, request, ct);
        });

        var guestEditLogger = _loggerFactory.CreateLogger(typeof(ShareEditEndpoint).FullName!);
        app.MapPost("/api/share/edits", (HttpContext ctx, CancellationToken ct) =>
        {
            // The parent key comes from the query string.
            var removedResult = RefuseRemoved([ctx.Request.Query["parent"].ToString()]);
            return removedResult is not null
                ? Task.FromResult(removedResult)
                : ShareEditEndpoint.HandleAsync(
                    ctx, _session, _modeStore, _manifestStore, _uploadRepo, _variantRepo, _shareDeps.Publisher, _mediaDeps.Paths, _time, guestEditLogger, ct);
        });

        app.MapPost("/api/share/qr", (LocalShareQrRequest? request, CancellationToken ct) =>
        {
            var removedResult = RefuseRemoved(request?.LocalMediaKeys);
            return removedResult is not null
                ? Task.FromResult(removedResult)
                : ShareQrEndpoint.HandleAsync(_session, _uploadRepo, _variantRepo, _manifestStore, _shareDeps.DeviceShareApi, request, ct);
        });

        app.MapPost("/api/share/print", (LocalSharePrintRequest? request, CancellationToken ct) =>
        {
            var removedResult = RefuseRemoved(request?.LocalMediaKeys);
            return removedResult is not null
                ? Task.FromResult(removedResult)
                : PrintEndpoint.HandleAsync(
                    _session, _manifestStore, _printDeps.PrinterConfigs, _printDeps.PrintQueue, _uploadRepo, _variantRepo, _shareDeps.SettingsStore,
                    _printDeps.PrintWaker, _printDeps.Spooler, _time, _printDeps.Budget, request, ct);
        });

        // Static microsite assets shipped under the app's wwwroot directory.
        // The directory is created if missing.
        var wwwroot = Path.Combine(AppContext.BaseDirectory, "wwwroot");
        // Directory provisioning is opportunistic: Program Files is admin-
        // write-only, so a per-user install may not be able to create the
        // directory, in which case static files are not registered. The
        // microsite is best-effort.
        bool staticRootReady;
        try
        {
            Directory.CreateDirectory(wwwroot);
            // Exists confirms that the directory is really present before the provider is created.
            // PhysicalFileProvider requires an existing root.
            staticRootReady = Directory.Exists(wwwroot);
        }
        catch (UnauthorizedAccessException uaex)
        {
            _logger.LogWarning(uaex,
                "wwwroot directory at {Path} could not be created (Program Files needs admin). " +
                "Local-station microsite will be unavailable; iPad event-mode flow is unaffected.",
                wwwroot);
            staticRootReady = false;
        }
        catch (IOException ioex)
        {
            _logger.LogWarning(ioex,
                "wwwroot directory at {Path} could not be created due to I/O error. " +
                "Local-station microsite will be unavailable; iPad event-mode flow is unaffected.",
                wwwroot);
            staticRootReady = false;
        }

        // Static files are wired only when the root is ready. Otherwise the API and hub routes
        // still work and microsite paths are not served.
        if (staticRootReady)
        {
            var fileProvider = new Microsoft.Extensions.FileProviders.PhysicalFileProvider(wwwroot);
            app.UseDefaultFiles(new DefaultFilesOptions
            {
                FileProvider = fileProvider,
                DefaultFileNames = _staticDefaultFileNames,
            });
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = fileProvider,
                ServeUnknownFileTypes = false,
                ContentTypeProvider = new FileExtensionContentTypeProvider(),
                OnPrepareResponse = ctx =>
                {
                    // HTML pages are never cached so every microsite change is
                    // served fresh.
                    if (ctx.File.Name.EndsWith(".html", StringComparison.OrdinalIgnoreCase))
                    {
                        // Only HTML is marked no-cache. Other assets keep the default caching
                        // behaviour.
                        ctx.Context.Response.Headers.CacheControl = "no-cache";
                    }
                },
            });
        }

        return app;
    }

    private static readonly string[] _staticDefaultFileNames = ["index.html"];

    /// <summary>
    /// This timeout bounds both the old listener's stop during a rebind and StopAsync's wait for an
    /// in-flight rebind.
    /// </summary>
    private static readonly TimeSpan _rebindStopTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Best-effort dispose for a WebApplication that never finished starting
    /// (port-in-use rolls forward) or one released during a rebind.
    /// </summary>
    private static async ValueTask SafeDisposeCandidateAsync(WebApplication candidate)
    {
        // Dispose errors are swallowed so a failed candidate cannot break the roll-forward loop or
        // a rebind.
        try { await candidate.DisposeAsync().ConfigureAwait(false); }
        catch { /* disposing a half-started/empty app is non-fatal by design */ }
    }

    /// <summary>
    /// Detects the "another process owns the port" bind failure, walking the
    /// inner-exception chain because Kestrel and the WebApplication host wrap
    /// the OS-level <see cref="SocketException"/> unpredictably across
    /// versions. Checks the concrete socket error code first, then falls back
    /// to the <c>AddressInUseException</c> type name.
    /// </summary>
    private static bool IsPortInUse(Exception ex)
    {
        // The whole inner-exception chain is searched, because the socket error may sit at any
        // depth.
        for (var current = ex; current is not null; current = current.InnerException)
        {
            if (current is SocketException se && se.SocketErrorCode == SocketError.AddressAlreadyInUse)
                return true;
            // The type is matched by name, so no reference to that exception type is needed.
            if (current.GetType().Name == "AddressInUseException")
                return true;
        }
        return false;
    }

    /// <summary>
    /// True when <paramref name="key"/> has the shape of a base media key or a
    /// variant media key; the media file and thumbnail routes 404 otherwise.
    /// </summary>
    internal static bool IsMediaPath(string key)
        => LocalMediaKeyConstants.Pattern.IsMatch(key) || VariantLocalMediaKeyConstants.Pattern.IsMatch(key);

    /// <summary>JSON body of the tombstone response returned for removed media.</summary>
    internal sealed record RemovedResponse(string Error);

    /// <summary>
    /// Forwards every emitted log entry from the inner ASP.NET Core host to the
    /// outer Serilog-backed <see cref="Microsoft.Extensions.Logging.ILoggerFactory"/>.
    /// Each <c>CreateLogger</c> call from ASP.NET Core is satisfied by the outer
    /// factory.
    /// </summary>
    private sealed class ForwardingLoggerProvider : Microsoft.Extensions.Logging.ILoggerProvider
    {
        private readonly Microsoft.Extensions.Logging.ILoggerFactory _outerFactory;

        public ForwardingLoggerProvider(Microsoft.Extensions.Logging.ILoggerFactory outerFactory)
        {
            _outerFactory = outerFactory;
        }

        public Microsoft.Extensions.Logging.ILogger CreateLogger(string categoryName)
            => _outerFactory.CreateLogger(categoryName);

        /// <summary>
        /// Disposing the inner host's providers must not dispose the outer factory, which other
        /// parts of the process keep using.
        /// </summary>
        public void Dispose()
        {
            // The outer factory is host-owned; do not dispose it.
        }
    }
}
