/*
 * Fetches an event's media-transform failures and posts retries for them through a named HTTP
 * client, turning every outcome except caller cancellation into a result record instead of an
 * exception. FetchAsync and RetryAsync follow the same path: check the event id, send the request,
 * map transport exceptions to NetworkError, then hand the response to a mapper that reads the
 * status code and body. Both share the escaped request path, the best-effort error-body reader and
 * the socket-error classifier, and neither class holds state beyond its injected factory and
 * logger.
 */
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Models;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;

namespace SysaVan.Booth.Services.Variants;

public sealed class DeviceMediaTransformFailuresApiClient : IDeviceMediaTransformFailuresApiClient
{
    /// <summary>
    /// The request paths are relative, so the client registered under this name has to supply the
    /// base address they are resolved against.
    /// </summary>
    public const string HttpClientName = "SysaVan.Authenticated";

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly Microsoft.Extensions.Logging.ILogger<DeviceMediaTransformFailuresApiClient> _log;

    // The event id is escaped so a value with path separators cannot walk the URL.
    private static string RequestPath(string eventId) =>
        $"api/v1/devices/me/events/{Uri.EscapeDataString(eventId)}/media-transform-failures";

    public DeviceMediaTransformFailuresApiClient(
        IHttpClientFactory httpClientFactory,
        Microsoft.Extensions.Logging.ILogger<DeviceMediaTransformFailuresApiClient> log)
    {
        _httpClientFactory = httpClientFactory;
        _log = log;
    }

    public async Task<MediaTransformFailuresResult> FetchAsync(
        string eventId,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(eventId))
        {
            // Guards the URL before any request is made; a validation error rather than an empty
            // list, so callers can tell it apart from the server genuinely having nothing to say.
            return new MediaTransformFailuresResult.ValidationError(400, "eventId is required");
        }

        // A client is taken from the factory on every call rather than kept in a field, so nothing
        // here holds an HttpClient between requests.
        var client = _httpClientFactory.CreateClient(HttpClientName);

        HttpResponseMessage response;
        try
        {
            // An id such as "a/b" is sent as
            // "api/v1/devices/me/events/a%2Fb/media-transform-failures", keeping it to a single
            // path segment.
            response = await client.GetAsync(RequestPath(eventId), cancellationToken).ConfigureAwait(false);
        }
        catch (TaskCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only the caller's own cancellation escapes as an exception; a TaskCanceledException
            // while the token is still uncancelled is treated as a client-side timeout below.
            throw;
        }
        catch (TaskCanceledException ex)
        {
            _log.LogWarning(ex, "Transform-failures request timed out for event {EventId}", eventId);
            return new MediaTransformFailuresResult.NetworkError(NetworkErrorKind.Timeout);
        }
        catch (HttpRequestException ex)
        {
            var kind = ClassifyTransport(ex);
            _log.LogWarning(ex, "Transform-failures transport error ({Kind}) for event {EventId}", kind, eventId);
            return new MediaTransformFailuresResult.NetworkError(kind);
        }
        catch (Exception ex)
        {
            // Any other failure is folded into the generic transport kind, so callers get a result
            // instead of an exception they have to catch.
            _log.LogError(ex, "Transform-failures unexpected error for event {EventId}", eventId);
            return new MediaTransformFailuresResult.NetworkError(NetworkErrorKind.Transport);
        }

        // The response is disposed once mapping finishes, whichever result the mapper returns.
        using (response)
        {
            return await MapResponseAsync(response, eventId, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Sends regenRequestId and mediaIds to the retry endpoint with the same guard, exception
    /// mapping and disposal as FetchAsync; the list is forwarded as given.
    /// </summary>
    public async Task<MediaTransformRetryResult> RetryAsync(
        string eventId,
        Guid regenRequestId,
        IReadOnlyList<string> mediaIds,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(eventId))
        {
            // Guards the URL before any request is made.
            return new MediaTransformRetryResult.ValidationError(400, "eventId is required");
        }

        var client = _httpClientFactory.CreateClient(HttpClientName);
        var request = new MediaTransformRetryRequest
        {
            RegenRequestId = regenRequestId,
            MediaIds = mediaIds
        };

        HttpResponseMessage response;
        try
        {
            // The body is written with SyncJsonOptions.Default, the same options the mappers use
            // to read replies, and goes to the failures path plus "/retry".
            response = await client.PostAsJsonAsync(
                $"{RequestPath(eventId)}/retry", request, SyncJsonOptions.Default, cancellationToken).ConfigureAwait(false);
        }
        catch (TaskCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            throw;
        }
        catch (TaskCanceledException ex)
        {
            _log.LogWarning(ex, "Transform-retry request timed out for event {EventId}", eventId);
            return new MediaTransformRetryResult.NetworkError(NetworkErrorKind.Timeout);
        }
        catch (HttpRequestException ex)
        {
            var kind = ClassifyTransport(ex);
            _log.LogWarning(ex, "Transform-retry transport error ({Kind}) for event {EventId}", kind, eventId);
            return new MediaTransformRetryResult.NetworkError(kind);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Transform-retry unexpected error for event {EventId}", eventId);
            return new MediaTransformRetryResult.NetworkError(NetworkErrorKind.Transport);
        }

        using (response)
        {
            return await MapRetryResponseAsync(response, eventId, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Specific statuses are checked first, then any other non-success status, and only a success
    /// status reaches body parsing. A 409 or 503, for example, skips the switch and becomes
    /// ServerError carrying that code and any parsed message.
    /// </summary>
    private async Task<MediaTransformFailuresResult> MapResponseAsync(
        HttpResponseMessage response,
        string eventId,
        CancellationToken ct)
    {
        // Kept as a plain number because ValidationError and ServerError carry the raw code rather
        // than the enum.
        var status = (int)response.StatusCode;

        switch (response.StatusCode)
        {
            case HttpStatusCode.Unauthorized:
                _log.LogWarning("Transform-failures returned 401 for event {EventId}", eventId);
                return new MediaTransformFailuresResult.Unauthorized();

            // Unlike 403, 404 and 400, this branch never touches the body.
            case HttpStatusCode.PaymentRequired:
                // Plan lapsed or feature gated off. No body read: the result carries no fields.
                _log.LogWarning("Transform-failures returned 402 for event {EventId}", eventId);
                return new MediaTransformFailuresResult.SubscriptionRequired();

            case HttpStatusCode.Forbidden:
            {
                var body = await TryReadErrorAsync(response, ct).ConfigureAwait(false);
                _log.LogWarning("Transform-failures returned 403 for event {EventId}: {Message}", eventId, body?.Message);
                return new MediaTransformFailuresResult.Forbidden(body?.Message);
            }

            case HttpStatusCode.NotFound:
            {
                var body = await TryReadErrorAsync(response, ct).ConfigureAwait(false);
                _log.LogWarning("Transform-failures returned 404 for event {EventId}: {Message}", eventId, body?.Message);
                return new MediaTransformFailuresResult.EventNotFound(body?.Message);
            }

            case HttpStatusCode.BadRequest:
            {
                var body = await TryReadErrorAsync(response, ct).ConfigureAwait(false);
                _log.LogWarning("Transform-failures returned 400 for event {EventId}: {Message}", eventId, body?.Message);
                return new MediaTransformFailuresResult.ValidationError(status, body?.Message);
            }
        }

        // Catches every non-success code the switch does not name, including 5xx and unlisted 4xx
        // codes.
        if (!response.IsSuccessStatusCode)
        {
            var body = await TryReadErrorAsync(response, ct).ConfigureAwait(false);
            _log.LogWarning("Transform-failures returned {Status} for event {EventId}: {Message}", status, eventId, body?.Message);
            return new MediaTransformFailuresResult.ServerError(status, body?.Message);
        }

        MediaTransformFailuresResponse? data;
        try
        {
            // A success body that is not valid JSON for this type is reported as a server error,
            // keeping the original success code in the result.
            data = await response.Content.ReadFromJsonAsync<MediaTransformFailuresResponse>(SyncJsonOptions.Default, ct).ConfigureAwait(false);
        }
        catch (JsonException ex)
        {
            _log.LogError(ex, "Transform-failures 200 body did not parse for event {EventId}", eventId);
            return new MediaTransformFailuresResult.ServerError(status, "Malformed transform-failures response");
        }

        // A body consisting of the JSON literal null deserializes without error, so it is checked
        // separately here.
        if (data == null)
        {
            _log.LogError("Transform-failures 200 body was null for event {EventId}", eventId);
            return new MediaTransformFailuresResult.ServerError(status, "Empty transform-failures response");
        }

        return new MediaTransformFailuresResult.Ok(data);
    }

    /// <summary>
    /// Same order and outcomes as MapResponseAsync, applied to the retry reply and its result
    /// types.
    /// </summary>
    private async Task<MediaTransformRetryResult> MapRetryResponseAsync(
        HttpResponseMessage response,
        string eventId,
        CancellationToken ct)
    {
        var status = (int)response.StatusCode;

        switch (response.StatusCode)
        {
            case HttpStatusCode.Unauthorized:
                _log.LogWarning("Transform-retry returned 401 for event {EventId}", eventId);
                return new MediaTransformRetryResult.Unauthorized();

            case HttpStatusCode.PaymentRequired:
                // Plan lapsed or feature gated off. No body read: the result carries no fields.
                _log.LogWarning("Transform-retry returned 402 for event {EventId}", eventId);
                return new MediaTransformRetryResult.SubscriptionRequired();

            case HttpStatusCode.Forbidden:
            {
                var body = await TryReadErrorAsync(response, ct).ConfigureAwait(false);
                _log.LogWarning("Transform-retry returned 403 for event {EventId}: {Message}", eventId, body?.Message);
                return new MediaTransformRetryResult.Forbidden(body?.Message);
            }

            case HttpStatusCode.NotFound:
            {
                var body = await TryReadErrorAsync(response, ct).ConfigureAwait(false);
                _log.LogWarning("Transform-retry returned 404 for event {EventId}: {Message}", eventId, body?.Message);
                return new MediaTransformRetryResult.EventNotFound(body?.Message);
            }

            case HttpStatusCode.BadRequest:
            {
                var body = await TryReadErrorAsync(response, ct).ConfigureAwait(false);
                _log.LogWarning("Transform-retry returned 400 for event {EventId}: {Message}", eventId, body?.Message);
                return new MediaTransformRetryResult.ValidationError(status, body?.Message);
            }
        }

        // As in the failures mapper, any unnamed non-success code lands here with its number and
        // message.
        if (!response.IsSuccessStatusCode)
        {
            var body = await TryReadErrorAsync(response, ct).ConfigureAwait(false);
            _log.LogWarning("Transform-retry returned {Status} for event {EventId}: {Message}", status, eventId, body?.Message);
            return new MediaTransformRetryResult.ServerError(status, body?.Message);
        }

        MediaTransformRetryResponse? data;
        try
        {
            // Parse failures and a null body are both returned as ServerError, so Ok always
            // carries a non-null response.
            data = await response.Content.ReadFromJsonAsync<MediaTransformRetryResponse>(SyncJsonOptions.Default, ct).ConfigureAwait(false);
        }
        catch (JsonException ex)
        {
            _log.LogError(ex, "Transform-retry 200 body did not parse for event {EventId}", eventId);
            return new MediaTransformRetryResult.ServerError(status, "Malformed transform-retry response");
        }

        if (data == null)
        {
            _log.LogError("Transform-retry 200 body was null for event {EventId}", eventId);
            return new MediaTransformRetryResult.ServerError(status, "Empty transform-retry response");
        }

        return new MediaTransformRetryResult.Ok(data);
    }

    /// <summary>
    /// Best-effort read of the error body: a null return makes the mapped result carry a null
    /// message instead of failing the whole call.
    /// </summary>
    private async Task<WireErrorBody?> TryReadErrorAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            return await response.Content.ReadFromJsonAsync<WireErrorBody>(SyncJsonOptions.Default, ct).ConfigureAwait(false);
        }
        catch (JsonException)
        {
            // Malformed JSON is returned as null without logging; other read failures are logged
            // at debug level below.
            return null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogDebug(ex, "Failed to parse error body");
            return null;
        }
    }

    /// <summary>
    /// Only the socket error code inside the HttpRequestException decides the kind; an exception
    /// with no SocketException inside always maps to Transport.
    /// </summary>
    private static NetworkErrorKind ClassifyTransport(HttpRequestException ex)
    {
        // A failed DNS lookup usually surfaces as HostNotFound and becomes NoInternet, while a
        // refused connection is not in this list and becomes Transport.
        if (ex.InnerException is SocketException socket)
        {
            // Name-resolution and unreachable network or host failures count as no internet;
            // everything else is mapped to the generic transport bucket.
            if (socket.SocketErrorCode is
                SocketError.HostNotFound or
                SocketError.NetworkDown or
                SocketError.NetworkUnreachable or
                SocketError.HostDown or
                SocketError.HostUnreachable)
            {
                return NetworkErrorKind.NoInternet;
            }
        }

        return NetworkErrorKind.Transport;
    }
}
