/*
 * Ties mDNS advertising to the event session and the web server's listening endpoint. StartAsync
 * reads configuration, resolves the instance name, subscribes to session and endpoint change
 * events and starts a periodic reannounce timer, advertising at once only when an event is already
 * active. A session change advertises for a new event id or withdraws when the event ends; an
 * endpoint change withdraws and readvertises on the new address and port. _gate guards the
 * instance name, service type and the record of what is advertised, and every call into the
 * advertiser is made inside it. StopAsync stops the timer, unsubscribes and withdraws.
 */
using System.Net;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Services.EventSession;
using SysaVan.Booth.Services.LocalServer;
using SysaVan.Booth.Services.Sync;

namespace SysaVan.Booth.Services.Discovery;

public sealed class MdnsAdvertiserHostedService : IHostedService
{
    /// <summary>
    /// Service type used when Mdns:ServiceType is not configured.
    /// </summary>
    internal const string DefaultServiceType = "_sysavan-booth._tcp";
    internal const string TxtSchemaVersionKey = "v";
    /// <summary>
    /// Every advertisement carries TXT "v" with this schema version.
    /// </summary>
    internal const string TxtSchemaVersionValue = "2";
    internal const string TxtEventNameKey = "en";
    /// <summary>
    /// The event name in TXT "en" is cut to this many characters.
    /// </summary>
    internal const int TxtEventNameMaxLength = 24;
    private const int InstallIdSuffixLength = 6;

    /// <summary>
    /// Used as both the first due time and the period of the reannounce timer.
    /// </summary>
    internal static TimeSpan ReannounceInterval { get; } = TimeSpan.FromSeconds(60);

    private readonly IMdnsAdvertiser _advertiser;
    private readonly IKestrelEndpointInfo _endpointInfo;
    private readonly IInstallIdProvider _installIdProvider;
    private readonly IEventSessionService _session;
    private readonly ISyncManifestStore _manifestStore;
    private readonly TimeProvider _time;
    private readonly IConfiguration _config;
    private readonly ILogger<MdnsAdvertiserHostedService> _logger;
    /// <summary>
    /// Guards _instanceName, _serviceType, _advertisedEventId and _advertisedAddresses, and
    /// serializes Advertise, Announce and Unadvertise.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Written only by StartAsync and StopAsync, outside _gate.
    /// </summary>
    private bool _started;
    private ITimer? _reannounceTimer;
    /// <summary>
    /// Non-null exactly while an advertisement is live; reannounce ticks and withdrawals check it.
    /// </summary>
    private string? _advertisedEventId;
    private IReadOnlyList<IPAddress> _advertisedAddresses = Array.Empty<IPAddress>();
    private string? _instanceName;
    private string? _serviceType;
    /// <summary>
    /// Kept so StopAsync unsubscribes the same delegate instances it subscribed.
    /// </summary>
    private EventHandler? _stateChangedHandler;
    private EventHandler? _endpointChangedHandler;

    public MdnsAdvertiserHostedService(
        IMdnsAdvertiser advertiser,
        IKestrelEndpointInfo endpointInfo,
        IInstallIdProvider installIdProvider,
        IEventSessionService session,
        ISyncManifestStore manifestStore,
        TimeProvider time,
        IConfiguration config,
        ILogger<MdnsAdvertiserHostedService> logger)
    {
        _advertiser = advertiser;
        _endpointInfo = endpointInfo;
        _installIdProvider = installIdProvider;
        _session = session;
        _manifestStore = manifestStore;
        _time = time;
        _config = config;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        if (_started)
        {
            return;
        }

        // Defaults to enabled; when disabled, StartAsync returns before _started is set, so no
        // handlers or timer exist and StopAsync also does nothing.
        if (!_config.GetValue("Mdns:Enabled", true))
        {
            _logger.LogInformation(
                "mDNS: disabled via Mdns:Enabled=false; skipping advertisement");
            return;
        }

        string serviceType = _config.GetValue<string>("Mdns:ServiceType")
            ?? DefaultServiceType;
        // Ordinal, case-sensitive check: "_sysavan-booth._tcp" passes, while "._TCP" or "._udp"
        // throws and fails host startup.
        if (!serviceType.EndsWith("._tcp", StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                $"Mdns:ServiceType must end in '._tcp' (got '{serviceType}'). " +
                "DNS-SD requires the protocol suffix per RFC 6763 §4.1.2.");
        }

        string? overrideInstance = _config.GetValue<string>("Mdns:InstanceNameOverride");
        // A whitespace-only override counts as absent and falls back to the
        // machine-name-plus-install-ID name.
        string instanceName = !string.IsNullOrWhiteSpace(overrideInstance)
            ? overrideInstance!
            : await BuildAutoInstanceName(cancellationToken).ConfigureAwait(false);

        lock (_gate)
        {
            _instanceName = instanceName;
            _serviceType = serviceType;
        }

        // Set before the timer exists, so a tick that arrives while something is advertised passes
        // its _started check.
        _started = true;

        _endpointChangedHandler = OnEndpointChanged;
        _endpointInfo.Changed += _endpointChangedHandler;

        _stateChangedHandler = OnSessionStateChanged;
        _session.StateChanged += _stateChangedHandler;

        _reannounceTimer = _time.CreateTimer(
            _ => OnReannounceTick(), state: null,
            dueTime: ReannounceInterval, period: ReannounceInterval);

        // With no current event, nothing is advertised now; the StateChanged handler advertises
        // once an event starts.
        if (_session.CurrentEventId is not null)
        {
            await TryAdvertiseAsync(_session.CurrentEventId, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            _logger.LogInformation(
                "mDNS: instance '{Instance}' resolved; advertising deferred until event Start (V7 event-active gate)",
                instanceName);
        }
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        if (!_started)
        {
            return Task.CompletedTask;
        }
        // Cleared before teardown so a tick already running finds it false under the lock and
        // returns.
        _started = false;

        _reannounceTimer?.Dispose();
        _reannounceTimer = null;

        if (_stateChangedHandler is not null)
        {
            // Unsubscribe errors are swallowed so shutdown always continues to the withdrawal.
            try { _session.StateChanged -= _stateChangedHandler; } catch { }
            _stateChangedHandler = null;
        }

        if (_endpointChangedHandler is not null)
        {
            try { _endpointInfo.Changed -= _endpointChangedHandler; } catch { }
            _endpointChangedHandler = null;
        }

        try
        {
            lock (_gate)
            {
                if (_advertisedEventId is not null)
                {
                    _advertiser.Unadvertise();
                    _advertisedEventId = null;
                    _advertisedAddresses = Array.Empty<IPAddress>();
                }
            }
            _logger.LogInformation("mDNS: unadvertised on shutdown");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "mDNS: error during Unadvertise; continuing host stop");
        }

        return Task.CompletedTask;
    }

    private void OnSessionStateChanged(object? sender, EventArgs e)
    {
        // Id read outside the lock and compared with what is advertised; equal values, including
        // both null, mean nothing changed.
        string? eventId = _session.CurrentEventId;
        string? previous;
        lock (_gate)
        {
            previous = _advertisedEventId;
        }

        if (string.Equals(eventId, previous, StringComparison.Ordinal))
        {
            return;
        }

        if (eventId is null)
        {
            TryUnadvertise(onEventStop: true);
        }
        else
        {
            // Runs on the thread pool because advertising awaits a manifest read; the returned
            // task is discarded.
            _ = Task.Run(() => TryAdvertiseAsync(eventId, CancellationToken.None));
        }
    }

    private async Task TryAdvertiseAsync(string eventId, CancellationToken cancellationToken)
    {
        string instanceName;
        string serviceType;
        lock (_gate)
        {
            // Both are null until StartAsync stores them, so calls made before then return.
            if (_instanceName is null || _serviceType is null)
            {
                return;
            }
            instanceName = _instanceName;
            serviceType = _serviceType;
        }
        // Snapshot of the endpoint; without a listener, a bound port and at least one address it
        // returns, and OnEndpointChanged retries once the listener changes.
        IReadOnlyList<IPAddress> addresses = _endpointInfo.BoundAddresses;
        int boundPort;
        if (_endpointInfo.IsListening && _endpointInfo.BoundPort is int p && addresses.Count > 0)
        {
            boundPort = p;
        }
        else
        {
            _logger.LogInformation(
                "mDNS: no LAN listener yet; advertising when Kestrel binds");
            return;
        }

        string eventName = await TryReadEventNameAsync(eventId, cancellationToken)
            .ConfigureAwait(false);

        // Always holds v=2; en is added only when the manifest yields a non-empty name.
        var txt = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [TxtSchemaVersionKey] = TxtSchemaVersionValue,
        };
        if (!string.IsNullOrEmpty(eventName))
        {
            txt[TxtEventNameKey] = TruncateForTxt(eventName, TxtEventNameMaxLength);
        }

        var advertisement = new MdnsAdvertisement(
            InstanceName: instanceName,
            ServiceType: serviceType,
            Port: boundPort,
            Addresses: addresses,
            Txt: txt);

        try
        {
            lock (_gate)
            {
                // Rechecked under the lock after the await: if the port, the addresses (compared
                // element by element in order) or the current event changed meanwhile, the
                // snapshot is stale and is dropped instead of published.
                bool stillValid =
                    _endpointInfo.BoundPort is int now && now == boundPort &&
                    _endpointInfo.BoundAddresses.SequenceEqual(addresses) &&
                    string.Equals(_session.CurrentEventId, eventId, StringComparison.Ordinal);
                if (!stillValid)
                {
                    return;
                }

                _advertiser.Advertise(advertisement);
                // Recorded only after Advertise returns, so a throwing Advertise leaves the
                // previous record unchanged.
                _advertisedEventId = eventId;
                _advertisedAddresses = addresses;
            }
            _logger.LogInformation(
                "mDNS advertising '{Instance}' (event '{EventName}') of type {ServiceType} at {Addresses} port {Port} (TXT: v={TxtVersion}, en='{EventNameTruncated}')",
                instanceName, eventName, serviceType,
                DescribeAddresses(addresses), boundPort,
                TxtSchemaVersionValue,
                txt.TryGetValue(TxtEventNameKey, out string? t) ? t : "");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "mDNS: advertise failed (booth still works via manual-IP pairing fallback)");
        }
    }

    private void OnEndpointChanged(object? sender, EventArgs e)
    {
        // The old advertisement goes first because its address or port may no longer hold; a new
        // one is queued only when an event is active and the listener is up.
        TryUnadvertise(onEventStop: false);
        string? eventId = _session.CurrentEventId;
        if (eventId is not null && _endpointInfo.IsListening)
        {
            _ = Task.Run(() => TryAdvertiseAsync(eventId, CancellationToken.None));
        }
    }

    private void OnReannounceTick()
    {
        try
        {
            lock (_gate)
            {
                // A no-op before start, after stop or while nothing is advertised; holding the
                // lock keeps Announce from interleaving with Advertise or Unadvertise.
                if (!_started || _advertisedEventId is null)
                {
                    return;
                }
                _advertiser.Announce();
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex,
                "mDNS: repeating the announcement failed; trying again at the next one");
        }
    }

    private static string DescribeAddresses(IReadOnlyList<IPAddress> addresses)
    {
        return addresses.Count == 0 ? "none" : string.Join(", ", addresses.Select(ip => ip.ToString()));
    }

    /// <summary>
    /// onEventStop only chooses which log message is written.
    /// </summary>
    private void TryUnadvertise(bool onEventStop = true)
    {
        try
        {
            IReadOnlyList<IPAddress> oldAddresses;
            lock (_gate)
            {
                if (_advertisedEventId is null)
                {
                    return;
                }
                _advertiser.Unadvertise();
                _advertisedEventId = null;
                // Old addresses are kept just for the log line below.
                oldAddresses = _advertisedAddresses;
                _advertisedAddresses = Array.Empty<IPAddress>();
            }
            if (onEventStop)
            {
                _logger.LogInformation(
                    "mDNS: unadvertised on event stop (V7 event-active gate); booth is hidden from PairingScreen until next Start");
            }
            else
            {
                _logger.LogInformation(
                    "mDNS: unadvertised the old address {Addresses} (LAN listener changed)",
                    DescribeAddresses(oldAddresses));
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "mDNS: error during Unadvertise on event stop; booth may remain visible on iPad pairing list until next state change");
        }
    }

    private async Task<string> TryReadEventNameAsync(
        string eventId, CancellationToken cancellationToken)
    {
        try
        {
            Models.SyncManifest? snap = await _manifestStore
                .ReadAsync(eventId, cancellationToken)
                .ConfigureAwait(false);
            // A missing manifest or name gives an empty string, which leaves en out of the TXT
            // record.
            return snap?.Name ?? string.Empty;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex,
                "mDNS: manifest read failed for event {EventId}; advertising without TXT en field",
                eventId);
            return string.Empty;
        }
    }

    /// <summary>
    /// Example: "Spring Gala Main Stage Photo Booth" (34 chars) with maxChars 24 gives "Spring Gala
    /// Main Stage P"; null gives an empty string, shorter values are returned as is.
    /// </summary>
    internal static string TruncateForTxt(string value, int maxChars)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value ?? string.Empty;
        }
        if (value.Length <= maxChars)
        {
            return value;
        }
        return value.Substring(0, maxChars);
    }

    /// <summary>
    /// Example: machine "BOOTH-PC" with install ID "a1b2c3d4e5" gives "BOOTH-PC (a1b2c3)"; IDs
    /// shorter than six characters are used whole.
    /// </summary>
    internal static string BuildInstanceName(string machineName, string installId)
    {
        string suffix = installId.Length >= InstallIdSuffixLength
            ? installId.Substring(0, InstallIdSuffixLength)
            : installId;
        return $"{machineName} ({suffix})";
    }

    /// <summary>
    /// If the install ID can't be read, the plain machine name is used with no suffix.
    /// </summary>
    private async Task<string> BuildAutoInstanceName(CancellationToken cancellationToken)
    {
        string machineName = Environment.MachineName;
        try
        {
            string installId = await _installIdProvider.GetOrCreateAsync(cancellationToken)
                .ConfigureAwait(false);
            return BuildInstanceName(machineName, installId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "mDNS: failed to read install ID for instance-name suffix; using plain machine name");
            return machineName;
        }
    }
}
