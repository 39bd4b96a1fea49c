/*
 * Reads AI video states for 1 to 50 print ids of one event in a single GET and returns every
 * outcome as an AiVideoStatesResult. It throws only for bad arguments or when the caller cancels.
 * FetchAsync checks its input, sends the request through the named client, and turns timeouts and
 * transport failures into NetworkError kinds. MapAsync then sorts the response by status code, and
 * TryReadErrorAsync supplies the messages for the refusal and error branches.
 */
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;

using Microsoft.Extensions.Logging;

using SysaVan.Booth.Models;
using SysaVan.Booth.Services.Capture.Share;

namespace SysaVan.Booth.Services.Media;

/// <summary>
/// Reads the states of the AI videos for a set of prints, over the
/// authenticated device-API client, in one read.
/// </summary>
public sealed class DeviceAiVideoStatesApiClient : IDeviceAiVideoStatesApiClient
{
    /// <summary>
    /// The named client the auth-handler pipeline is configured on.
    /// </summary>
    public const string HttpClientName = "SysaVan.Authenticated";

    /// <summary>
    /// The read cap, per the contract.
    /// </summary>
    public const int MaxIds = 50;

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<DeviceAiVideoStatesApiClient> _log;

    public DeviceAiVideoStatesApiClient(IHttpClientFactory httpClientFactory, ILogger<DeviceAiVideoStatesApiClient> log)
    {
        _httpClientFactory = httpClientFactory;
        _log = log;
    }

    /// <summary>
    /// Each id and the event id are lower-cased and percent-escaped, then the ids are joined with
    /// unescaped commas. For example, event "Ev1" with ids "A" and "b c" gives
    /// api/v1/devices/me/events/ev1/ai-video-states?ids=a,b%20c.
    /// </summary>
    internal static string RequestPath(string eventId, IReadOnlyList<string> printIds) =>
        "api/v1/devices/me/events/" + Uri.EscapeDataString(eventId.ToLowerInvariant())
        + "/ai-video-states?ids=" + string.Join(',', printIds.Select(id => Uri.EscapeDataString(id.ToLowerInvariant())));

    /// <summary>
    /// GET /api/v1/devices/me/events/{eventId}/ai-video-states — one
    /// read for the given ids. The ids go out lower-case; the states
    /// come back keyed case-insensitively.
    /// </summary>
    public async Task<AiVideoStatesResult> FetchAsync(string eventId, IReadOnlyList<string> printIds, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(eventId);
        ArgumentNullException.ThrowIfNull(printIds);

        // An empty list and one over MaxIds are both rejected before any request goes out, so 50
        // ids pass and 51 throw.
        if (printIds.Count is > MaxIds or 0)
        {
            throw new ArgumentOutOfRangeException(nameof(printIds), printIds.Count, $"One read takes 1 to {MaxIds} print ids");
        }

        // The client is created per call under HttpClientName, so it carries whatever handlers are
        // registered for that name.
        var http = _httpClientFactory.CreateClient(HttpClientName);

        HttpResponseMessage response;
        try
        {
            response = await http.GetAsync(RequestPath(eventId, printIds), cancellationToken).ConfigureAwait(false);
        }
        catch (TaskCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The caller cancelled — not a refusal, not a verdict.
            throw;
        }
        catch (TaskCanceledException ex)
        {
            // HttpClient.Timeout, not the caller cancelling.
            _log.LogWarning(ex, "AI video states: the read timed out for event {EventId}", eventId);
            return new AiVideoStatesResult.NetworkError(NetworkErrorKind.Timeout);
        }
        catch (HttpRequestException ex)
        {
            var kind = ClassifyTransport(ex);
            _log.LogWarning(ex, "AI video states: transport error ({Kind}) for event {EventId}", kind, eventId);
            return new AiVideoStatesResult.NetworkError(kind);
        }
        catch (Exception ex)
        {
            // Any other exception is logged and reported as a Transport error rather than thrown
            // to the caller.
            _log.LogError(ex, "AI video states: unexpected error for event {EventId}", eventId);
            return new AiVideoStatesResult.NetworkError(NetworkErrorKind.Transport);
        }

        // The response is disposed only after MapAsync has finished reading its body, on every
        // return path.
        using (response)
        {
            return await MapAsync(response, eventId, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task<AiVideoStatesResult> MapAsync(HttpResponseMessage response, string eventId, CancellationToken ct)
    {
        // These statuses are matched before the general success test, so 401, 402, 400, 403 and
        // 404 each map to their own result instead of ServerError.
        switch (response.StatusCode)
        {
            case HttpStatusCode.Unauthorized:
                _log.LogWarning("AI video states: 401 for event {EventId}", eventId);
                return new AiVideoStatesResult.Unauthorized();

            case HttpStatusCode.PaymentRequired:
                _log.LogWarning("AI video states: 402 for event {EventId}", eventId);
                return new AiVideoStatesResult.SubscriptionRequired();

            case HttpStatusCode.BadRequest:
            case HttpStatusCode.Forbidden:
            case HttpStatusCode.NotFound:
                var error = await TryReadErrorAsync(response, ct).ConfigureAwait(false);
                // A missing or blank body message falls back to the reason phrase, then to
                // "Refused". For example, a 404 whose body doesn't parse, with reason "Not Found",
                // yields Refused(404, "404: Not Found").
                var message = error?.Message is null || string.IsNullOrWhiteSpace(error.Message)
                    ? response.ReasonPhrase ?? "Refused"
                    : error.Message;
                _log.LogWarning("AI video states: {Status} for event {EventId}: {Message}", (int)response.StatusCode, eventId, message);
                return new AiVideoStatesResult.Refused((int)response.StatusCode, string.Create(CultureInfo.InvariantCulture, $"{(int)response.StatusCode}: {message}"));
        }

        // Any other non-2xx status, such as 500 or 429, becomes ServerError carrying the body's
        // message when it parses, or null otherwise.
        if (!response.IsSuccessStatusCode)
        {
            var err = await TryReadErrorAsync(response, ct).ConfigureAwait(false);
            _log.LogWarning("AI video states: {Status} for event {EventId}: {Message}", (int)response.StatusCode, eventId, err?.Message);
            return new AiVideoStatesResult.ServerError((int)response.StatusCode, err?.Message);
        }

        AiVideoStatesResponse? body;
        try
        {
            // A success body that isn't valid JSON is reported as a ServerError with the real
            // status code, not as a network error.
            body = await response.Content.ReadFromJsonAsync<AiVideoStatesResponse>(SyncJsonOptions.Default, ct).ConfigureAwait(false);
        }
        catch (JsonException ex)
        {
            _log.LogError(ex, "AI video states: the 200 body didn't parse for event {EventId}", eventId);
            return new AiVideoStatesResult.ServerError((int)response.StatusCode, "Malformed ai-video-states response");
        }

        // Both a JSON null body and a body without States end up here.
        var entries = body?.States;
        if (entries is null)
        {
            _log.LogError("AI video states: the 200 body had no states for event {EventId}", eventId);
            return new AiVideoStatesResult.ServerError((int)response.StatusCode, "Empty ai-video-states response");
        }

        // The keys compare case-insensitively, so callers can look up an id in any casing even
        // though the ids went out lower-case.
        var states = new Dictionary<string, AiVideoState>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in entries)
        {
            // An empty id or a state unknown to this build is dropped,
            // not thrown.
            if (entry is not { MediaId: { } id } || string.IsNullOrWhiteSpace(id) || AiVideoStateWire.FromWire(entry.State) is not { } state)
            {
                _log.LogWarning("AI video states: an entry for event {EventId} was dropped ({MediaId}, {State})", eventId, entry?.MediaId, entry?.State);
                continue;
            }
            // When an id repeats, even in a different case, the first entry wins and later ones
            // are skipped without logging.
            states.TryAdd(id, state);
        }
        // Ok can hold fewer states than ids requested, or none, when entries were dropped or never
        // sent.
        return new AiVideoStatesResult.Ok(states);
    }

    private async Task<WireErrorBody?> TryReadErrorAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            // Returns null when the body doesn't parse or reading fails for any reason other than
            // cancellation; cancellation propagates to the caller.
            return await response.Content.ReadFromJsonAsync<WireErrorBody>(SyncJsonOptions.Default, ct).ConfigureAwait(false);
        }
        catch (JsonException)
        {
            return null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogDebug(ex, "AI video states: the error body didn't parse");
            return null;
        }
    }

    /// <summary>
    /// Only the five listed socket codes count as NoInternet. ConnectionRefused, or an exception
    /// with no inner SocketException, is classified as Transport.
    /// </summary>
    private static NetworkErrorKind ClassifyTransport(HttpRequestException ex) =>
        ex.InnerException is SocketException socket && socket.SocketErrorCode is SocketError.NetworkDown or SocketError.NetworkUnreachable or SocketError.HostDown or SocketError.HostUnreachable or SocketError.HostNotFound
            ? NetworkErrorKind.NoInternet
            : NetworkErrorKind.Transport;
}
