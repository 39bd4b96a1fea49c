/*
 * Fetches one page of an event's media variants from the backend and turns each handled outcome
 * into a MediaVariantsResult case. FetchAsync checks the event id, builds the escaped path through
 * RequestPath and sends the GET on the named client. Once a response arrives, it hands it to
 * MapResponseAsync inside a using block, so the response is disposed only after any body has been
 * read. Send failures are sorted by the timeout branch or by ClassifyTransport, and status codes
 * map to typed cases, with TryReadErrorAsync supplying the optional message. During the send, a
 * cancellation requested through the caller's token is rethrown rather than mapped.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Models;

namespace SysaVan.Booth.Services.Variants;

/// <summary>
/// Thin wire wrapper around <c>GET /api/v1/devices/me/events/{eventId}/media-variants</c>.
/// Returns the device-visible <see cref="SysaVan.Booth.Models.MediaVariantsPage"/>
/// (active AI source originals + per-group ready transformed variants) as a card would
/// fetch it. Used by the booth's AI-guest Broadcast path <see cref="SysaVan.Booth.Services.EventMediaBackfillService"/>.
///
/// Mirrors <c>DeviceMediaTransformFailuresApiClient</c>: errors are carried as an
/// <see cref="MediaVariantsResult"/>; only operator-initiated cancellation and bugs surface
/// as exceptions. 402 maps to <see cref="MediaVariantsResult.SubscriptionRequired"/>.
/// </summary>
public sealed class DeviceMediaVariantsApiClient : IDeviceMediaVariantsApiClient
{
    /// <summary>
    /// Name of the IHttpClientFactory client used for every request; the request path is relative,
    /// so it resolves against whatever base address that named client is registered with.
    /// </summary>
    public const string HttpClientName = "SysaVan.Authenticated";

    // Backend's HTTP facade emits the literal "Invalid cursor" for a malformed/expired cursor
    // (distinct from a seek failure, which the worker absorbs as an empty page — SQL cursor contract).
    private const string InvalidCursorMessage = "Invalid cursor";
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<DeviceMediaVariantsApiClient> _log;

    public DeviceMediaVariantsApiClient(
        IHttpClientFactory httpClientFactory,
        ILogger<DeviceMediaVariantsApiClient> log)
    {
        _httpClientFactory = httpClientFactory;
        _log = log;
    }

    /// <summary>
    /// The since cursor is forwarded as given, and a backend rejection of it comes back as
    /// InvalidCursor rather than as a generic ValidationError.
    /// </summary>
    public async Task<MediaVariantsResult> FetchAsync(
        string eventId, string? since, CancellationToken cancellationToken)
    {
        // Blank or whitespace-only ids are rejected locally as a 400-shaped ValidationError, so no
        // request is sent for them.
        if (string.IsNullOrWhiteSpace(eventId))
        {
            return new MediaVariantsResult.ValidationError(400, "eventId is required");
        }

        var http = _httpClientFactory.CreateClient(HttpClientName);

        HttpResponseMessage response;
        try
        {
            response = await http.GetAsync(RequestPath(eventId, since), cancellationToken).ConfigureAwait(false);
        }
        catch (TaskCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // A TaskCanceledException with the caller's token set means the caller cancelled, so
            // it propagates; the same exception without the token set is treated as the HttpClient
            // timeout in the next branch.
            throw;
        }
        catch (TaskCanceledException ex)
        {
            _log.LogWarning(ex, "Media-variants request timed out for event {EventId}", eventId);
            return new MediaVariantsResult.NetworkError(NetworkErrorKind.Timeout);
        }
        catch (HttpRequestException ex)
        {
            var kind = ClassifyTransport(ex);
            _log.LogWarning(ex, "Media-variants transport error ({Kind}) for event {EventId}", kind, eventId);
            return new MediaVariantsResult.NetworkError(kind);
        }
        catch (Exception ex)
        {
            // Any other exception from the send is logged as an error and reported as a generic
            // Transport failure instead of being thrown.
            _log.LogError(ex, "Media-variants unexpected error for event {EventId}", eventId);
            return new MediaVariantsResult.NetworkError(NetworkErrorKind.Transport);
        }

        // Disposal waits until MapResponseAsync has finished reading any error envelope or page
        // body from the content.
        using (response)
        {
            return await MapResponseAsync(response, eventId, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task<MediaVariantsResult> MapResponseAsync(
        HttpResponseMessage response, string eventId, CancellationToken ct)
    {
        // Captured as an int for the ValidationError and ServerError cases; for example, a 503
        // yields ServerError(503, message).
        var status = (int)response.StatusCode;
        switch (response.StatusCode)
        {
            // 401 and 402 are mapped without reading the body, so their results carry no message.
            case HttpStatusCode.Unauthorized:
                _log.LogWarning("Media-variants returned 401 for event {EventId}", eventId);
                return new MediaVariantsResult.Unauthorized();

            case HttpStatusCode.PaymentRequired:
                _log.LogWarning("Media-variants returned 402 for event {EventId}", eventId);
                return new MediaVariantsResult.SubscriptionRequired();

            case HttpStatusCode.Forbidden:
            {
                var error = await TryReadErrorAsync(response, ct).ConfigureAwait(false);
                _log.LogWarning("Media-variants returned 403 for event {EventId}: {Message}", eventId, error?.Message);
                return new MediaVariantsResult.Forbidden(error?.Message);
            }

            case HttpStatusCode.NotFound:
            {
                var error = await TryReadErrorAsync(response, ct).ConfigureAwait(false);
                _log.LogWarning("Media-variants returned 404 for event {EventId}: {Message}", eventId, error?.Message);
                return new MediaVariantsResult.EventNotFound(error?.Message);
            }

            case HttpStatusCode.BadRequest:
            {
                var error = await TryReadErrorAsync(response, ct).ConfigureAwait(false);
                // Disambiguate a stale/invalid cursor from other 400s (limit, precondition). The
                // typed variant lets the cycle distinguish "re-entry reset cursor" from transient.
                if (string.Equals(error?.Message, InvalidCursorMessage, StringComparison.OrdinalIgnoreCase))
                {
                    _log.LogWarning("Media-variants returned 400 Invalid cursor for event {EventId}", eventId);
                    return new MediaVariantsResult.InvalidCursor(error?.Message);
                }
                _log.LogWarning("Media-variants returned 400 for event {EventId}: {Message}", eventId, error?.Message);
                return new MediaVariantsResult.ValidationError(status, error?.Message);
            }
        }

        // Reached by every status not handled above: 3xx, any other 4xx such as 409, and 5xx all
        // become ServerError carrying their actual code.
        if (!response.IsSuccessStatusCode)
        {
            var error = await TryReadErrorAsync(response, ct).ConfigureAwait(false);
            _log.LogWarning(
                "Media-variants returned {Status} for event {EventId}: {Message}",
                status, eventId, error?.Message);
            return new MediaVariantsResult.ServerError(status, error?.Message);
        }

        MediaVariantsPage? body;
        try
        {
            // A parse failure on a success status is reported as ServerError with that status, so
            // callers never receive Ok with an unreadable page.
            body = await response.Content.ReadFromJsonAsync<MediaVariantsPage>(
                SyncJsonOptions.Default, ct).ConfigureAwait(false);
        }
        catch (JsonException ex)
        {
            _log.LogError(ex, "Media-variants 200 body did not parse for event {EventId}", eventId);
            return new MediaVariantsResult.ServerError(status, "Malformed media-variants response");
        }

        // A JSON body of literal null deserialises to null rather than throwing; treating it as
        // ServerError keeps the Ok body non-null.
        if (body is null)
        {
            _log.LogError("Media-variants 200 body was null for event {EventId}", eventId);
            return new MediaVariantsResult.ServerError(status, "Empty media-variants response");
        }

        return new MediaVariantsResult.Ok(body);
    }

    private static string RequestPath(string eventId, string? since)
    {
        // Both values are escaped with EscapeDataString, so an eventId of "a/b" becomes "a%2Fb"
        // and cannot add a path segment, and a since of "x+y=" becomes "x%2By%3D". A null or empty
        // since omits the query entirely.
        var path = $"api/v1/devices/me/events/{Uri.EscapeDataString(eventId)}/media-variants";
        if (!string.IsNullOrEmpty(since))
        {
            path += $"?since={Uri.EscapeDataString(since)}";
        }
        return path;
    }

    /// <summary>
    /// Reads the error envelope on a best-effort basis: malformed JSON or any other read failure
    /// yields null, which callers pass on as a null Message. Only cancellation is allowed to
    /// escape.
    /// </summary>
    private async Task<WireErrorBody?> TryReadErrorAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            return await response.Content.ReadFromJsonAsync<WireErrorBody>(
                SyncJsonOptions.Default, ct).ConfigureAwait(false);
        }
        catch (JsonException)
        {
            return null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogDebug(ex, "Failed to parse error body");
            return null;
        }
    }

    private static NetworkErrorKind ClassifyTransport(HttpRequestException ex)
    {
        // Only these five socket error codes count as NoInternet. A refused connection, a TLS
        // failure or any HttpRequestException without a SocketException inner exception falls back
        // to Transport.
        if (ex.InnerException is System.Net.Sockets.SocketException socket &&
            (socket.SocketErrorCode == System.Net.Sockets.SocketError.NetworkDown ||
             socket.SocketErrorCode == System.Net.Sockets.SocketError.NetworkUnreachable ||
             socket.SocketErrorCode == System.Net.Sockets.SocketError.HostDown ||
             socket.SocketErrorCode == System.Net.Sockets.SocketError.HostUnreachable ||
             socket.SocketErrorCode == System.Net.Sockets.SocketError.HostNotFound))
        {
            return NetworkErrorKind.NoInternet;
        }

        return NetworkErrorKind.Transport;
    }
}
