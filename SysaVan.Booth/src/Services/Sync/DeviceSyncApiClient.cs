/*
 * Fetches an event's sync envelope through the named authenticated HttpClient and turns every
 * outcome into a SyncApiResult case, so callers branch on the result type instead of catching
 * exceptions. Only the caller's own cancellation propagates. Timeouts, transport failures,
 * unreadable bodies and HTTP refusals come back as values and are logged.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Models;

namespace SysaVan.Booth.Services.Sync;

/// <summary>
/// GET <c>api/v1/devices/me/events/{id}/sync</c> on the authenticated client: the event, its
/// branding, asset URLs, capture settings and removed media in one envelope.
/// </summary>
public sealed class DeviceSyncApiClient : IDeviceSyncApiClient
{
    /// <summary>
    /// FetchAsync asks the factory for the client under this name. Route is relative, so that
    /// client supplies the base address.
    /// </summary>
    public const string HttpClientName = "SysaVan.Authenticated";

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<DeviceSyncApiClient> _log;

    public DeviceSyncApiClient(IHttpClientFactory httpClientFactory, ILogger<DeviceSyncApiClient> log)
    {
        _httpClientFactory = httpClientFactory;
        _log = log;
    }

    /// <summary>
    /// Escaping keeps an id with slashes or spaces inside one path segment.
    /// </summary>
    public static string Route(string eventId) => $"api/v1/devices/me/events/{Uri.EscapeDataString(eventId)}/sync";

    public async Task<SyncApiResult> FetchAsync(string eventId, CancellationToken cancellationToken)
    {
        HttpResponseMessage response;
        try
        {
            response = await _httpClientFactory.CreateClient(HttpClientName)
                .GetAsync(Route(eventId), cancellationToken).ConfigureAwait(false);
        }
        catch (TaskCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Rethrows when the caller's token fired; a cancellation without it is reported as a
            // timeout.
            throw;
        }
        catch (TaskCanceledException ex)
        {
            _log.LogWarning(ex, "Sync request for {EventId} timed out", eventId);
            return new SyncApiResult.NetworkError(NetworkErrorKind.Timeout);
        }
        catch (HttpRequestException ex)
        {
            _log.LogWarning(ex, "Sync request for {EventId} failed in transport", eventId);
            // Socket errors for a down network or an unknown or unreachable host map to
            // NoInternet; any other transport failure maps to Transport.
            return new SyncApiResult.NetworkError(
                ex.InnerException is SocketException { SocketErrorCode: SocketError.NetworkDown or SocketError.NetworkUnreachable
                    or SocketError.HostDown or SocketError.HostUnreachable or SocketError.HostNotFound }
                    ? NetworkErrorKind.NoInternet
                    : NetworkErrorKind.Transport);
        }

        // Disposes the response on every path below, including the error branches.
        using (response)
        {
            var status = (int)response.StatusCode;
            if (response.IsSuccessStatusCode)
            {
                try
                {
                    var envelope = await response.Content.ReadFromJsonAsync<SyncEnvelope>(SyncJsonOptions.Default, cancellationToken)
                        .ConfigureAwait(false);
                    // A body that is the JSON literal null deserializes to null and is reported as
                    // a server error.
                    return envelope is null
                        ? new SyncApiResult.ServerError(status, "Empty sync body")
                        : new SyncApiResult.Ok(envelope);
                }
                catch (JsonException ex)
                {
                    _log.LogError(ex, "Sync body for {EventId} did not parse", eventId);
                    return new SyncApiResult.ServerError(status, "Unreadable sync body");
                }
            }

            // The message may be null when the error body is missing or not JSON.
            var message = await ReadMessageAsync(response, cancellationToken).ConfigureAwait(false);
            _log.LogWarning("Sync for {EventId} refused ({Status}): {Message}", eventId, status, message);
            // 401, 402, 403 and 404 get their own cases, any other 4xx is a validation error, and
            // everything else becomes a server error.
            return response.StatusCode switch
            {
                HttpStatusCode.Unauthorized => new SyncApiResult.Unauthorized(),
                HttpStatusCode.PaymentRequired => new SyncApiResult.SubscriptionRequired(),
                HttpStatusCode.Forbidden => new SyncApiResult.Forbidden(message ?? string.Empty),
                HttpStatusCode.NotFound => new SyncApiResult.EventNotFound(message ?? string.Empty),
                _ when status is >= 400 and < 500 => new SyncApiResult.ValidationError(status, message!),
                _ => new SyncApiResult.ServerError(status, message ?? string.Empty),
            };
        }
    }

    private static async Task<string?> ReadMessageAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            // Only parse and unsupported-content failures are swallowed as null; other exceptions
            // propagate to FetchAsync.
            return (await response.Content.ReadFromJsonAsync<WireErrorBody>(SyncJsonOptions.Default, ct).ConfigureAwait(false))?.Message;
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            return null;
        }
    }
}
