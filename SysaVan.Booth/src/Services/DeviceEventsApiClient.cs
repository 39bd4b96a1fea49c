using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Models;

namespace SysaVan.Booth.Services;

/// <summary>
/// <see cref="IDeviceEventsApiClient"/> backed by the
/// <c>GET api/v1/devices/me/events</c> endpoint on SysaVan.API.
///
/// <para><b>HttpClient name</b>: requests go through the named client
/// <see cref="HttpClientName"/>, which is expected to sign every request
/// with the device's credentials.</para>
///
/// <para><b>Today's date</b>: the endpoint defaults
/// <c>tz</c> to UTC when the caller omits it, so an event near local
/// midnight could be classified under the wrong day. The client passes
/// the local IANA time-zone name on every call so
/// the API's "today" matches the operator's wall clock.</para>
///
/// <para><b>Sort order</b>: the client just maps and surfaces the list in
/// the order the server returns it.</para>
///
/// <para><b>Cancellation classification</b>: a caller-cancelled
/// <see cref="TaskCanceledException"/> bubbles up as real cancellation so the
/// polling loop's <c>finally</c> can run; an HttpClient-internal timeout
/// surfaces as <see cref="DeviceEventsResult.NetworkError"/> with kind
/// <see cref="NetworkErrorKind.Timeout"/>.</para>
/// </summary>
public sealed class DeviceEventsApiClient : IDeviceEventsApiClient
{
    /// <summary>
    /// Named HttpClient used for every outbound request to the API.
    /// </summary>
    public const string HttpClientName = "SysaVan.Authenticated";

    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        // Match the API's default camelCase wire format. The DTO records then
        // bind via PropertyNamingPolicy = CamelCase, no per-property
        // JsonPropertyName attributes needed.
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<DeviceEventsApiClient> _log;
    private readonly TimeZoneInfo _localTz;
    private readonly string? _ianaTz;

    public DeviceEventsApiClient(
        IHttpClientFactory httpClientFactory,
        ILogger<DeviceEventsApiClient> log)
        : this(httpClientFactory, log, TimeZoneInfo.Local, ResolveIanaName(TimeZoneInfo.Local))
    {
    }

    /// <summary>
    /// Test-friendly ctor that lets the caller control the timezone bits
    /// without poking at the static <see cref="TimeZoneInfo.Local"/> cache.
    /// </summary>
    internal DeviceEventsApiClient(
        IHttpClientFactory httpClientFactory,
        ILogger<DeviceEventsApiClient> log,
        TimeZoneInfo localTz,
        string? ianaTz)
    {
        _httpClientFactory = httpClientFactory;
        _log = log;
        _localTz = localTz;
        _ianaTz = ianaTz;
    }

    /// <inheritdoc/>
    public async Task<DeviceEventsResult> ListEventsAsync(CancellationToken cancellationToken)
    {
        // Created per call; the factory owns handler pooling, so the client is not disposed here.
        var http = _httpClientFactory.CreateClient(HttpClientName);

        // Capacity 3 covers the two fixed filters plus the optional tz parameter.
        var queryParts = new List<string>(3) { "view=today", "status=published" };
        // With no resolvable IANA name the tz parameter is omitted and the server falls back to
        // UTC for "today".
        if (_ianaTz is not null)
        {
            queryParts.Add("tz=" + Uri.EscapeDataString(_ianaTz));
        }

        var url = "api/v1/devices/me/events?" + string.Join('&', queryParts);

        HttpResponseMessage response;
        try
        {
            // Order matters below: the caller-cancelled filter must come before the plain
            // TaskCanceledException catch, or every cancellation would be reported as a timeout.
            response = await http.GetAsync(url, cancellationToken).ConfigureAwait(false);
        }
        catch (TaskCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            throw;
        }
        catch (TaskCanceledException ex)
        {
            _log.LogWarning(ex, "List events request timed out");
            return new DeviceEventsResult.NetworkError(NetworkErrorKind.Timeout);
        }
        catch (HttpRequestException ex)
        {
            // Boundary: HttpClient raises HttpRequestException for connection
            // failure / DNS / TLS / transport issues. We classify into
            // NoInternet (when the inner exception is a SocketException with
            // the network-unreachable error codes 10050/10051/10064/10065/
            // 11001) vs generic Transport. Either way the parent surface
            // treats this as a soft-fail and retains the last good list.
            var kind = ClassifyTransport(ex);
            _log.LogWarning(ex, "List events request transport error ({Kind})", kind);
            return new DeviceEventsResult.NetworkError(kind);
        }
        catch (Exception ex)
        {
            // Anything else from the send is reported as a transport failure rather than escaping
            // to the polling loop.
            _log.LogError(ex, "List events request unexpected error");
            return new DeviceEventsResult.NetworkError(NetworkErrorKind.Transport);
        }

        using (response)
        {
            var status = (int)response.StatusCode;

            // 401 and 402 are checked before the generic success test so they map to their own
            // result kinds instead of ServerError.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                _log.LogWarning("List events returned 401 (token may be revoked)");
                return new DeviceEventsResult.Unauthorized();
            }

            if (response.StatusCode == HttpStatusCode.PaymentRequired)
            {
                _log.LogWarning("List events returned 402 (subscription lapsed)");
                return new DeviceEventsResult.SubscriptionRequired();
            }

            if (!response.IsSuccessStatusCode)
            {
                _log.LogWarning("List events failed (status={Status})", status);
                return new DeviceEventsResult.ServerError(status);
            }

            try
            {
                // Cancellation during the body read is not caught here and propagates as an
                // OperationCanceledException.
                var body = await response.Content
                    .ReadFromJsonAsync<DeviceEventsResponse>(_jsonOptions, cancellationToken)
                    .ConfigureAwait(false);
                if (body is null)
                {
                    _log.LogError("List events returned 2xx but body parsed to null");
                    return new DeviceEventsResult.ServerError(status);
                }

                // Rows that fail mapping are dropped one by one, so one bad row never fails the
                // whole list; an all-bad response yields an empty Ok list.
                var mapped = new List<EventSummary>(body.Events.Count);
                foreach (var dto in body.Events)
                {
                    var summary = MapDto(dto);
                    if (summary is not null)
                    {
                        mapped.Add(summary);
                    }
                }

                _log.LogInformation("List events returned {Count} rows", mapped.Count);
                return new DeviceEventsResult.Ok(mapped);
            }
            catch (JsonException ex)
            {
                _log.LogError(ex, "List events returned 2xx but body did not parse");
                return new DeviceEventsResult.ServerError(status);
            }
        }
    }

    private EventSummary? MapDto(DeviceEventDto dto)
    {
        // Both id and name are required; a row missing either is skipped rather than shown blank.
        if (string.IsNullOrEmpty(dto.Id) || string.IsNullOrEmpty(dto.Name))
        {
            _log.LogWarning("Skipping event row with empty id or name");
            return null;
        }

        var date = TryParseEventDate(dto.EventDate);
        if (date is null)
        {
            _log.LogWarning(
                "Skipping event {Id} with unparseable date {Date}",
                dto.Id,
                dto.EventDate);
            return null;
        }

        // Type is open-ended (string). Recognise "capture"; everything else
        // maps to Share.
        var type = string.Equals(dto.Type, "capture", StringComparison.OrdinalIgnoreCase)
            ? EventType.Capture
            : EventType.Share;

        DateTimeOffset? lastSyncedAt = null;
        // An absent or unparseable sync time leaves lastSyncedAt null instead of skipping the row.
        if (!string.IsNullOrEmpty(dto.LastSyncedAt) &&
            DateTimeOffset.TryParse(
                dto.LastSyncedAt,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var parsedSync))
        {
            lastSyncedAt = parsedSync;
        }

        return new EventSummary(dto.Id, dto.Name, date.Value, type, lastSyncedAt);
    }

    private DateOnly? TryParseEventDate(string raw)
    {
        if (string.IsNullOrEmpty(raw))
        {
            return null;
        }

        // Primary path: dates arrive as 'yyyy-MM-dd'.
        if (DateOnly.TryParseExact(raw, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dateOnly))
        {
            return dateOnly;
        }

        // Defensive: if a full timestamp arrives instead, project to the
        // local-tz date so the calendar-day boundary matches the operator's.
        if (DateTimeOffset.TryParse(
                raw,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var parsedOffset))
        {
            // Example: "2024-03-05T23:30:00Z" in a UTC+2 zone becomes local 01:30 on 6 March, so
            // the date is 2024-03-06.
            var localDateTime = TimeZoneInfo.ConvertTimeFromUtc(parsedOffset.UtcDateTime, _localTz);
            return DateOnly.FromDateTime(localDateTime);
        }

        return null;
    }

    private static string? ResolveIanaName(TimeZoneInfo tz)
    {
        // Succeeds for Windows ids such as "W. Europe Standard Time"; fails when the id is already
        // IANA.
        if (TimeZoneInfo.TryConvertWindowsIdToIanaId(tz.Id, out var ianaId))
        {
            return ianaId;
        }

        // Already IANA (Linux/macOS hosts) -- pass through if it looks valid.
        if (tz.Id.Contains('/', StringComparison.Ordinal))
        {
            return tz.Id;
        }

        return null;
    }

    /// <summary>
    /// SocketError 10050 / 10051 (network down / unreachable),
    /// 10064 / 10065 (host down / unreachable) and 11001 (host not found,
    /// DNS) classify as offline; everything else is a generic transport error.
    /// </summary>
    private static NetworkErrorKind ClassifyTransport(HttpRequestException ex)
    {
        // Only a direct SocketException inner exception is inspected; deeper nesting falls through
        // to Transport.
        if (ex.InnerException is SocketException socketException)
        {
            switch (socketException.SocketErrorCode)
            {
                case SocketError.NetworkDown:
                case SocketError.NetworkUnreachable:
                case SocketError.HostDown:
                case SocketError.HostUnreachable:
                case SocketError.HostNotFound:
                    return NetworkErrorKind.NoInternet;
            }
        }

        return NetworkErrorKind.Transport;
    }
}
