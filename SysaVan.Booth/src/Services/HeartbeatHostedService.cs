using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services.Capture;
using SysaVan.Booth.Services.Capture.Kiosk;
using SysaVan.Booth.Services.Sync;
using SysaVan.Booth.Services.OfflineStation;
using SysaVan.Booth.Services.Print;
using SysaVan.Booth.Services.Storage;

namespace SysaVan.Booth.Services;

/// <summary>
/// Sends a lightweight booth heartbeat to SysaVan.Api every
/// <see cref="DefaultIntervalSeconds"/> while the booth is signed in. The
/// 200 body drives the rename echo (the posted device's <c>deviceName</c>
/// mirrored back), the runtime watermark resend (<c>trialWatermark</c>,
/// written through <see cref="ITrialWatermarkState"/>), the remote capture
/// gate, remote guest-screen requests and the event-version signal.
/// <para>
/// Transport failures are absorbed silently — the next tick recovers
/// without operator action.
/// </para>
/// </summary>
public sealed class HeartbeatHostedService : IHostedService, IAsyncDisposable
{
    /// <summary>
    /// Fallback cadence when Api:HeartbeatIntervalSeconds is absent from configuration; a
    /// configured value replaces it, so 30 there gives a 30-second PeriodicTimer.
    /// </summary>
    public const int DefaultIntervalSeconds = 60;

    /// <summary>
    /// Step of the wait for a token after start-up when a remembered lapsed
    /// subscription was restored without a signed-in session.
    /// </summary>
    private static readonly TimeSpan _tokenWaitStep = TimeSpan.FromSeconds(1);

    /// <summary>
    /// With the one-second step this bounds the signed-out wait for a token to about 30 seconds;
    /// the loop also exits early as soon as a token appears.
    /// </summary>
    private const int TokenWaitSteps = 30;

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ITokenStore _tokenStore;
    private readonly SubscriptionStatusService _subscriptionStatus;
    private readonly BoothNotificationBus _bus;
    private readonly SignInStatusService? _signInStatus;
    private readonly IDeviceEventsApiClient _eventsApi;
    private readonly IBoothModeStore _modeStore;
    private readonly IHeartbeatStateProvider? _stateProvider;
    private readonly ITrialWatermarkState? _trialWatermark;
    private readonly ICaptureEnabledState? _captureEnabled;
    private readonly IShowOnMyBooth? _showOnMyBooth;
    private readonly EventVersionSignal? _eventVersion;
    private readonly IEventPrintReports? _printReports;
    private readonly ILogger<HeartbeatHostedService> _log;
    private readonly TimeSpan _interval;
    /// <summary>
    /// Owned by this service: StopAsync and DisposeAsync cancel it, and only DisposeAsync disposes
    /// it.
    /// </summary>
    private readonly CancellationTokenSource _stopCts = new();
    private Task? _runner;

    public HeartbeatHostedService(
        IHttpClientFactory httpClientFactory,
        ITokenStore tokenStore,
        SubscriptionStatusService subscriptionStatus,
        BoothNotificationBus bus,
        IDeviceEventsApiClient eventsApi,
        IBoothModeStore modeStore,
        IHeartbeatStateProvider stateProvider,
        IConfiguration configuration,
        ILogger<HeartbeatHostedService> log,
        ITrialWatermarkState? trialWatermark = null,
        SignInStatusService? signInStatus = null,
        IShowOnMyBooth? showOnMyBooth = null,
        EventVersionSignal? eventVersion = null,
        IEventPrintReports? printReports = null,
        ICaptureEnabledState? captureEnabled = null)
        : this(httpClientFactory, tokenStore, subscriptionStatus, bus, eventsApi,
            modeStore, log,
            TimeSpan.FromSeconds(configuration.GetValue<int?>("Api:HeartbeatIntervalSeconds") ?? DefaultIntervalSeconds),
            stateProvider, trialWatermark, signInStatus, showOnMyBooth, eventVersion, printReports, captureEnabled)
    {
    }

    /// <summary>
    /// Takes the interval directly, so it skips the configuration lookup the public constructor
    /// does.
    /// </summary>
    internal HeartbeatHostedService(
        IHttpClientFactory httpClientFactory,
        ITokenStore tokenStore,
        SubscriptionStatusService subscriptionStatus,
        BoothNotificationBus bus,
        IDeviceEventsApiClient eventsApi,
        IBoothModeStore modeStore,
        ILogger<HeartbeatHostedService> log,
        TimeSpan interval,
        IHeartbeatStateProvider? stateProvider = null,
        ITrialWatermarkState? trialWatermark = null,
        SignInStatusService? signInStatus = null,
        IShowOnMyBooth? showOnMyBooth = null,
        EventVersionSignal? eventVersion = null,
        IEventPrintReports? printReports = null,
        ICaptureEnabledState? captureEnabled = null)
    {
        _signInStatus = signInStatus;
        _showOnMyBooth = showOnMyBooth;
        _eventVersion = eventVersion;
        _printReports = printReports;
        _httpClientFactory = httpClientFactory;
        _tokenStore = tokenStore;
        _subscriptionStatus = subscriptionStatus;
        _bus = bus;
        _eventsApi = eventsApi;
        _modeStore = modeStore;
        _log = log;
        _interval = interval;
        _stateProvider = stateProvider;
        _trialWatermark = trialWatermark;
        _captureEnabled = captureEnabled;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // A second StartAsync is a no-op, so only one runner loop ever exists.
        if (_runner is not null) return Task.CompletedTask;
        _log.LogInformation("HeartbeatHostedService starting; interval {Interval}", _interval);
        // The runner gets the service's own stop token, not the start token, so the loop outlives
        // StartAsync's caller and ends only through StopAsync or DisposeAsync.
        _runner = Task.Run(() => RunAsync(_stopCts.Token), CancellationToken.None);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _log.LogInformation("HeartbeatHostedService stopping");
        // Cancel after dispose throws ObjectDisposedException, which means DisposeAsync already
        // ran and the runner was already awaited or orphaned.
        try { _stopCts.Cancel(); }
        catch (ObjectDisposedException) { return; }

        if (_runner is null) return;
        // The host's stop token caps how long we wait; if it fires first, the cancellation is
        // swallowed with the expected one.
        try { await _runner.WaitAsync(cancellationToken).ConfigureAwait(false); }
        catch (OperationCanceledException) { /* expected */ }
        catch (Exception ex) { _log.LogWarning(ex, "Heartbeat runner faulted during stop"); }
    }

    public async ValueTask DisposeAsync()
    {
        try { _stopCts.Cancel(); }
        catch (ObjectDisposedException) { }

        if (_runner is not null)
        {
            // Bounded at two seconds so dispose cannot hang on a stuck HTTP call; the runner is
            // left running if it overruns.
            try { await _runner.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); }
            catch (TimeoutException) { _log.LogWarning("Heartbeat runner did not exit within dispose budget; orphaning"); }
            catch { /* swallow */ }
        }

        _stopCts.Dispose();
    }

    private async Task RunAsync(CancellationToken ct)
    {
        // PeriodicTimer does not stack missed ticks, so a slow tick delays the next one rather
        // than causing a burst.
        var timer = new PeriodicTimer(_interval);
        try
        {
            // First tick immediately.
            await TickAsync(ct).ConfigureAwait(false);

            // A lapse restored from the persisted snapshot on a signed-out
            // start: wait once for a token, then tick so the recovery probe
            // can lift the banner.
            try
            {
                // The lapse probe runs before the periodic loop starts, so the first timer tick
                // comes one interval after it finishes.
                await ProbeRestoredLapseOnceSignedInAsync(ct).ConfigureAwait(false);
                while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
                {
                    await TickAsync(ct).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is the normal stop path; returning keeps the runner task completed
                // rather than cancelled.
                return;
            }
        }
        finally
        {
            timer.Dispose();
        }
    }

    /// <summary>
    /// When the subscription came up lapsed and no token is loaded yet, waits
    /// up to <see cref="TokenWaitSteps"/> steps for a token to appear; if the
    /// booth is then signed in and still lapsed, runs one extra tick so the
    /// recovery probe gets its check. Otherwise returns having done nothing.
    /// </summary>
    private async Task ProbeRestoredLapseOnceSignedInAsync(CancellationToken ct)
    {
        // Runs only for a lapsed subscription with no token yet; a booth already signed in got its
        // probe on the first tick.
        if (!_subscriptionStatus.IsLapsed || _tokenStore.Current is not null) return;

        for (var i = 0; i < TokenWaitSteps && _tokenStore.Current is null; i++)
        {
            await Task.Delay(_tokenWaitStep, ct).ConfigureAwait(false);
        }

        // Both conditions are re-checked, because a token may never arrive, or another path may
        // have cleared the lapse during the wait.
        if (_tokenStore.Current is not null && _subscriptionStatus.IsLapsed)
        {
            _log.LogInformation("Signed in with a remembered lapsed subscription -- checking it now");
            await TickAsync(ct).ConfigureAwait(false);
        }
    }

    private async Task TickAsync(CancellationToken ct)
    {
        // Skip the API call entirely in OfflineStation -- an air-gapped
        // booth has no API to reach.
        try
        {
            // Mode is read on every tick, so switching to or from OfflineStation takes effect on
            // the next tick without a restart.
            if (_modeStore.Current == BoothMode.OfflineStation)
            {
                _log.LogDebug("Heartbeat tick skipped -- booth in OfflineStation mode");
                return;
            }

            if (_tokenStore.Current is null)
            {
                // Not signed in -- no work to do.
                _log.LogDebug("Heartbeat tick skipped -- no token loaded");
                return;
            }

            // The recovery probe runs after the POST, even when the POST failed, because
            // PostHeartbeatAsync absorbs its own failures.
            await PostHeartbeatAsync(ct).ConfigureAwait(false);

            // Subscription-recovery detection. A signed-in booth with a
            // lapsed subscription runs a GET /events probe each tick: a 200
            // means a renewal landed and we publish SubscriptionRecoveredEvent;
            // a 402 here is normal (the banner is already up); 401 / transport
            // failure waits for the next tick without disturbing the banner.
            if (_subscriptionStatus.IsLapsed)
            {
                await ProbeSubscriptionRecoveryAsync(ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only a stop-requested cancellation ends the loop; a timeout cancellation falls to
            // the catch-all and the loop continues.
            throw;
        }
        catch (Exception ex)
        {
            // Any other fault is logged and swallowed, so one bad tick never kills the runner.
            _log.LogError(ex, "Heartbeat tick threw -- continuing");
        }
    }

    private async Task PostHeartbeatAsync(CancellationToken ct)
    {
        // Field telemetry: shape matches the API DTO. appVersion is a simple
        // string; heartbeatData carries the capture/display/print feed.
        var http = _httpClientFactory.CreateClient("SysaVan.Authenticated");

        // A missing or throwing provider leaves state null, so every snapshot field goes out as
        // null and is dropped by WhenWritingNull.
        HeartbeatStateSnapshot? state = null;
        if (_stateProvider is not null)
        {
            try { state = _stateProvider.SnapshotForHeartbeat(); }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "HeartbeatStateProvider threw -- sending empty snapshot");
            }
        }

        // Print counts are read before the POST so the exact list sent is the one marked reported
        // on success.
        var prints = await ReadPrintCountsAsync(ct).ConfigureAwait(false);

        var body = new HeartbeatRequestBody
        {
            AppVersion = AppVersion.Current,
            CurrentEventId = state?.CurrentEventId,
            UploadMbps = state?.UploadMbps,
            DownloadMbps = null,
            UploadQueueDepth = state?.UploadQueueDepth,
            ShareQueueDepth = state?.ShareQueueDepth,
            DiskFreeGb = state?.DiskFreeGb,
            LastUploadSuccessAt = state?.LastUploadSuccessAt,
            HeartbeatData = HeartbeatDataBody.From(state, prints),
        };

        HttpResponseMessage response;
        try
        {
            // Send failures are absorbed here; anything else, such as a serialization fault,
            // propagates to TickAsync's catch-all.
            response = await http.PostAsJsonAsync("api/v1/device-auth/heartbeat", body, _jsonOptions, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            _log.LogDebug(ex, "Heartbeat POST transport failure -- next tick will retry");
            return;
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            _log.LogDebug(ex, "Heartbeat POST timed out -- next tick will retry");
            return;
        }

        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                // 401 / 402 / 5xx -- log once and let the next tick retry.
                _log.LogDebug(
                    "Heartbeat returned {Status} -- handler has already raised any required notification",
                    (int)response.StatusCode);
                // On a non-success status nothing is marked reported, so the same counts are sent
                // again next tick.
                return;
            }

            // A success while sign-in is blocked means the booth recovered.
            if (_signInStatus?.IsBlockedNow ?? false)
            {
                // Published on every successful response while the block persists, not just once.
                _bus.PublishSignInRecovered();
            }

            // 204: no body to echo, and the print counts stay pending for the
            // next tick.
            if (response.StatusCode == HttpStatusCode.NoContent) return;

            // Print counts accepted (200): mark them reported.
            MarkPrintCountsReported(prints);

            // The sent event id is passed along so an eventVersion in the reply is attributed to
            // the event this heartbeat reported.
            await ApplyRenameEchoIfChangedAsync(response, body.CurrentEventId, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The per-event print counts to report with this tick's heartbeat --
    /// empty when nothing is pending, when printing telemetry is not wired,
    /// or when the read fails (observability must never fail the heartbeat).
    /// </summary>
    private async Task<IReadOnlyList<EventPrintCount>> ReadPrintCountsAsync(CancellationToken ct)
    {
        // An empty list makes HeartbeatDataBody.From send null, so the prints key is omitted from
        // the request.
        if (_printReports is null) return [];
        try { return await _printReports.PendingAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Print counts couldn't be read -- sending none");
            return [];
        }
    }

    /// <summary>
    /// Marks the counts the API accepted (200 only) as reported.
    /// </summary>
    private void MarkPrintCountsReported(IReadOnlyList<EventPrintCount> sent)
    {
        // Skips the store call when nothing was sent, so an empty reply never touches the report
        // state.
        if (_printReports is null || sent.Count == 0) return;
        try { _printReports.MarkReported(sent); }
        catch (Exception ex)
        {
            // A mark failure means counts are resent next tick; the receiver sees duplicates
            // rather than lost counts.
            _log.LogWarning(ex, "Print counts were sent but not marked -- they go again on the next tick");
        }
    }

    /// <summary>
    /// Reads the 200 body, applies the watermark / capture-gate / guest-screen
    /// / event-version values it carries and, when its
    /// <c>device.deviceName</c> diverges from the cached record, saves the
    /// renamed record and raises the metadata-changed notification. A
    /// malformed body or empty name skips the rename — the next tick
    /// re-checks.
    /// </summary>
    private async Task ApplyRenameEchoIfChangedAsync(
        HttpResponseMessage response,
        string? sentEventId,
        CancellationToken ct)
    {
        HeartbeatResponseBody? parsed;
        try
        {
            // A JSON literal null body yields null here, and every step below then skips through
            // the null-conditionals.
            parsed = await response.Content.ReadFromJsonAsync<HeartbeatResponseBody>(_jsonOptions, ct).ConfigureAwait(false);
        }
        catch (JsonException ex)
        {
            _log.LogWarning(ex, "Heartbeat 200 body did not parse -- skipping rename echo");
            return;
        }

        // Watermark resend: the value lands within one tick of the server's
        // flag flip.
        if (parsed?.TrialWatermark is { } on
            && _trialWatermark is not null)
        {
            // Only an explicit true or false is applied; an absent or null key leaves the current
            // watermark state unchanged.
            await _trialWatermark.SetAsync(on).ConfigureAwait(false);
        }

        // Remote capture gate: same resend shape. Response shapes without
        // captureEnabled leave the persisted value untouched.
        if (parsed?.CaptureEnabled is { } allowed && _captureEnabled is not null)
        {
            await _captureEnabled.SetAsync(allowed).ConfigureAwait(false);
        }

        // Remote-operated guest screens: only a control that
        // ShowGuestScreensRequest.From accepts is passed on.
        if (_showOnMyBooth is not null)
        {
            // Called even when the body has no showGuestScreens key; From decides whether a null
            // element yields a request.
            var control = ShowGuestScreensRequest.From(parsed?.ShowGuestScreens);
            if (control is not null) _showOnMyBooth.Requested(control);
        }

        // Event version for the event this heartbeat reported.
        if (_eventVersion is not null
            && !string.IsNullOrEmpty(sentEventId)
            && parsed?.EventVersion is { ValueKind: JsonValueKind.String } v
            && v.GetString() is { Length: > 0 } modifiedAt)
        {
            // Requires a string value with at least one character; a number, null or empty string
            // raises nothing.
            _eventVersion.Raise(sentEventId, modifiedAt);
        }

        // Rename echo: only when the name differs from the cached record.
        if (parsed?.Device is null || string.IsNullOrEmpty(parsed.Device.DeviceName))
        {
            return;
        }

        // The token store is re-read here, because the record may have changed or been cleared
        // since the POST started.
        var current = _tokenStore.Current;
        if (current is null) return;
        // An ordinal comparison means a change in case alone still counts as a rename.
        if (string.Equals(current.DeviceName, parsed.Device.DeviceName, StringComparison.Ordinal))
        {
            return;
        }

        _log.LogInformation(
            "Device rename echoed: {OldName} -> {NewName}; rewriting auth.bin",
            current.DeviceName,
            parsed.Device.DeviceName);

        // Only DeviceName changes; the record's token and other fields carry over through the
        // with-copy.
        var renamed = current with { DeviceName = parsed.Device.DeviceName };
        try
        {
            await _tokenStore.SaveAsync(renamed, ct).ConfigureAwait(false);
            // The change notification is raised only after a successful save, so listeners never
            // see a name that wasn't persisted.
            _bus.PublishDeviceMetadataChanged();
        }
        catch (Exception ex)
        {
            // Rewrite is best-effort; the next tick will pick up the new name.
            _log.LogWarning(ex, "Failed to persist renamed device record");
        }
    }

    private async Task ProbeSubscriptionRecoveryAsync(CancellationToken ct)
    {
        DeviceEventsResult result;
        try
        {
            // Any non-cancellation exception is treated as transport failure and leaves the lapse
            // state as is.
            result = await _eventsApi.ListEventsAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Plain transport failure -- next tick retries. The banner is
            // left as it is.
            _log.LogWarning(ex, "Recovery probe threw -- next tick will retry");
            return;
        }

        switch (result)
        {
            case DeviceEventsResult.Ok:
                _log.LogInformation("Recovery probe returned Ok -- publishing SubscriptionRecovered");
                // Published on an Ok result only; this probe never sets or clears the lapse
                // itself.
                _bus.PublishSubscriptionRecovered();
                break;

            case DeviceEventsResult.SubscriptionRequired:
                // Still lapsed. The banner stays up; the next tick retries.
                _log.LogDebug("Recovery probe still 402 -- banner stays");
                break;

            case DeviceEventsResult.Unauthorized:
                // Token revoked mid-tick. Logging only.
                _log.LogWarning("Recovery probe returned Unauthorized -- token revoked mid-tick");
                break;

            default:
                // Any other result type is logged under its type name and otherwise ignored until
                // the next tick.
                _log.LogDebug("Recovery probe returned {Result} -- next tick will retry", result.GetType().Name);
                break;
        }
    }

    /// <summary>
    /// WhenWritingNull drops null fields, so optional telemetry is absent from the JSON rather than
    /// sent as null.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Heartbeat POST body. Field names must match <c>HeartbeatRequest</c>
    /// in <c>SysaVan.Api</c> so the camelCase JSON shape lines up.
    /// </summary>
    private sealed class HeartbeatRequestBody
    {
        [JsonPropertyName("appVersion")]
        public string? AppVersion { get; init; }

        [JsonPropertyName("currentEventId")]
        public string? CurrentEventId { get; init; }

        [JsonPropertyName("uploadMbps")]
        public double? UploadMbps { get; init; }

        [JsonPropertyName("downloadMbps")]
        public double? DownloadMbps { get; init; }

        [JsonPropertyName("uploadQueueDepth")]
        public int? UploadQueueDepth { get; init; }

        [JsonPropertyName("shareQueueDepth")]
        public int? ShareQueueDepth { get; init; }

        [JsonPropertyName("diskFreeGb")]
        public double? DiskFreeGb { get; init; }

        [JsonPropertyName("lastUploadSuccessAt")]
        public DateTimeOffset? LastUploadSuccessAt { get; init; }

        [JsonPropertyName("heartbeatData")]
        public required HeartbeatDataBody HeartbeatData { get; init; }
    }

    /// <summary>
    /// Sent on every heartbeat as aiConsentFormat.
    /// </summary>
    private const int _aiConsentFormat = 1;

    private sealed class HeartbeatDataBody
    {
        [JsonPropertyName("capture")]
        public CaptureHeartbeatStatus? Capture { get; init; }

        [JsonPropertyName("display")]
        public GuestDisplayInfo? Display { get; init; }

        /// <summary>The compositor format versions this device supports.</summary>
        [JsonPropertyName("studioFormats")]
        public IReadOnlyList<int> StudioFormats { get; } = global::SysaVan.Booth.Services.Capture.Studio.StudioFormats.Versions;

        /// <summary>The take modes this device can run.</summary>
        [JsonPropertyName("takeModes")]
        public IReadOnlyList<string> TakeModes { get; } = global::SysaVan.Booth.Services.Capture.Studio.StudioTakeModes.All;

        /// <summary>The studio choice tokens this device supports.</summary>
        [JsonPropertyName("studioChoices")]
        public IReadOnlyList<string> StudioChoices { get; } = global::SysaVan.Booth.Services.Capture.Studio.StudioChoices.All;

        /// <summary>The AI consent format this booth accepts.</summary>
        [JsonPropertyName("aiConsentFormat")]
        public int AiConsentFormat { get; } = _aiConsentFormat;

        /// <summary>
        /// Pending print counts (<see cref="EventPrintCount"/>) -- omitted
        /// from the wire when there are none.
        /// </summary>
        [JsonPropertyName("prints")]
        public IReadOnlyList<HeartbeatPrintCount>? Prints { get; init; }

        /// <summary>
        /// Each count becomes an eventId and printed pair; for example, two pending events give a
        /// two-item prints array.
        /// </summary>
        public static HeartbeatDataBody From(
            HeartbeatStateSnapshot? state,
            IReadOnlyList<EventPrintCount> prints) =>
            new()
            {
                Capture = state?.Capture,
                Display = state?.Display,
                Prints = prints.Count == 0
                    ? null
                    : prints.Select(p => new HeartbeatPrintCount(p.EventId, p.Printed)).ToList(),
            };
    }

    /// <summary>One per-event print count on the wire (camelCase:
    /// eventId, printed).</summary>
    private sealed record HeartbeatPrintCount(
        [property: JsonPropertyName("eventId")] string EventId,
        [property: JsonPropertyName("printed")] int Printed);

    /// <summary>
    /// Heartbeat 200 response body: <c>{ device, trialWatermark,
    /// captureEnabled, showGuestScreens, eventVersion }</c>.
    /// <c>captureEnabled</c> is nullable so a 200 body without the key
    /// leaves the persisted value untouched.
    /// </summary>
    private sealed class HeartbeatResponseBody
    {
        [JsonPropertyName("device")]
        public HeartbeatDevice? Device { get; init; }

        [JsonPropertyName("trialWatermark")]
        public bool? TrialWatermark { get; init; }

        [JsonPropertyName("captureEnabled")]
        public bool? CaptureEnabled { get; init; }

        [JsonPropertyName("showGuestScreens")]
        public JsonElement? ShowGuestScreens { get; init; }

        [JsonPropertyName("eventVersion")]
        public JsonElement? EventVersion { get; init; }
    }

    private sealed class HeartbeatDevice
    {
        [JsonPropertyName("id")]
        public string? Id { get; init; }

        [JsonPropertyName("deviceName")]
        public string? DeviceName { get; init; }
    }
}
