/*
 * Sends the pairing handshake and the device sign-out to the cloud through the named HTTP client.
 * The endpoint paths are relative, so they resolve against that client's BaseAddress. PairAsync
 * turns every outcome into a PairResult variant. Transport faults become NetworkError, a 2xx with
 * a token becomes Ok, 429 becomes RateLimited, other 4xx become InvalidOrExpired carrying the
 * server's message, and anything else becomes ServerError. SignOutAsync reports only a bool and
 * absorbs its failures, so the caller can go on with the local unpair either way.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Models;

namespace SysaVan.Booth.Services;

/// <summary>HTTP client for the cloud pairing handshake.</summary>
public sealed class PairingApiClient : IPairingApiClient
{
    /// <summary>
    /// The same options write the request body and read the response, so camelCase names apply both
    /// ways. Null request properties are left out of the JSON.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    // Common error-message field names the backend might use.
    private static readonly string[] _serverMessageNames = ["error", "message"];

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<PairingApiClient> _log;

    /// <summary>Named-client identifier.</summary>
    public const string HttpClientName = "SysaVan.Pairing";

    /// <summary>Construct.</summary>
    public PairingApiClient(IHttpClientFactory httpClientFactory, ILogger<PairingApiClient> log)
    {
        _httpClientFactory = httpClientFactory;
        _log = log;
    }

    /// <inheritdoc />
    public async Task<PairResult> PairAsync(
        string code,
        string installId,
        string deviceName,
        CancellationToken cancellationToken
    )
    {
        // Only the lengths of the code and install ID are logged, never their values. A null
        // argument is logged as length 0.
        _log.LogInformation(
            "Pair request starting (codeLen={CodeLen}, installIdLen={InstallIdLen})",
            code?.Length ?? 0,
            installId?.Length ?? 0
        );

        HttpClient http = _httpClientFactory.CreateClient(HttpClientName);

        // A null code or install ID is sent as an empty string, and a blank device name is
        // replaced by the machine name.
        var body = new PairRequest
        {
            Code = code ?? string.Empty,
            InstallId = installId ?? string.Empty,
            DeviceName = string.IsNullOrWhiteSpace(deviceName) ? Environment.MachineName : deviceName,
            Platform = "windows",
        };

        // HttpClient only throws on transport failures; non-2xx responses are classified
        // from the status code below.
        HttpResponseMessage responseMessage;
        // The catch order matters. A TaskCanceledException is first checked against the caller's
        // token, and only if that token is not cancelled is it treated as a timeout.
        try
        {
            responseMessage = await http.PostAsJsonAsync(
                    "api/v1/device-auth/pair",
                    body,
                    _jsonOptions,
                    cancellationToken
                )
                .ConfigureAwait(false);
        }
        catch (TaskCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Cancellation requested by the caller escapes as an exception rather than becoming a
            // PairResult.
            throw; // propagate user cancel
        }
        catch (TaskCanceledException ex)
        {
            _log.LogWarning(ex, "Pair request timed out");
            // With the caller's token not cancelled, the cancellation is taken to come from the
            // client's own timeout.
            return new PairResult.NetworkError(NetworkErrorKind.Timeout);
        }
        catch (HttpRequestException ex)
        {
            // ClassifyTransport maps a few unreachable-network socket errors to NoInternet and
            // everything else to Transport.
            NetworkErrorKind kind = ClassifyTransport(ex);
            _log.LogWarning(ex, "Pair request transport error ({Kind})", kind);
            return new PairResult.NetworkError(kind);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Pair request unexpected error");
            // Any other failure during the send is still returned as a transport error rather than
            // thrown.
            return new PairResult.NetworkError(NetworkErrorKind.Transport);
        }

        // The response is disposed on every return path below.
        using (responseMessage)
        {
            int status = (int)responseMessage.StatusCode;
            if (responseMessage.IsSuccessStatusCode)
            {
                try
                {
                    PairResponse? parsed = await responseMessage
                        .Content.ReadFromJsonAsync<PairResponse>(_jsonOptions, cancellationToken)
                        .ConfigureAwait(false);

                    // A 2xx whose body has no token counts as a server error with that status. For
                    // example, a 200 with an empty token returns ServerError(200).
                    if (parsed is null || string.IsNullOrEmpty(parsed.Token))
                    {
                        _log.LogError("Pair returned 2xx but token is empty");
                        return new PairResult.ServerError(status);
                    }

                    _log.LogInformation("Pair succeeded (deviceId={DeviceId})", parsed.Device.Id);
                    return new PairResult.Ok(parsed);
                }
                catch (JsonException ex)
                {
                    // A malformed 2xx body is reported the same way as a missing token.
                    _log.LogError(ex, "Pair returned 2xx but body did not parse");
                    return new PairResult.ServerError(status);
                }
            }

            // This check must come before the general 4xx branch, or a 429 would be reported as
            // InvalidOrExpired. Only a delta Retry-After is read, so a date-form header yields
            // null.
            if (responseMessage.StatusCode == HttpStatusCode.TooManyRequests)
            {
                TimeSpan? retry = responseMessage.Headers.RetryAfter?.Delta;
                _log.LogWarning("Pair was rate limited (retryAfter={RetryAfter})", retry);
                return new PairResult.RateLimited(retry);
            }

            // For example, a 404 becomes InvalidOrExpired with the server's message. Statuses such
            // as 3xx or 5xx fall through to ServerError.
            if (status is >= 400 and < 500)
            {
                string message = await SafeReadServerMessageAsync(responseMessage, cancellationToken)
                    .ConfigureAwait(false);
                _log.LogInformation("Pair rejected by server (status={Status}, message={Message})", status, message);
                return new PairResult.InvalidOrExpired(message);
            }

            _log.LogWarning("Pair failed with server error (status={Status})", status);
            return new PairResult.ServerError(status);
        }
    }

    /// <inheritdoc />
    public async Task<bool> SignOutAsync(string token, string installId, CancellationToken cancellationToken)
    {
        // Without a token no request is made and the result is false.
        if (string.IsNullOrEmpty(token)) return false;

        HttpClient http = _httpClientFactory.CreateClient(HttpClientName);

        using var request = new HttpRequestMessage(HttpMethod.Post, "api/v1/device-auth/signout");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (!string.IsNullOrEmpty(installId))
        {
            // The install ID header is sent only when one is given.
            request.Headers.Add("X-Install-Id", installId);
        }

        try
        {
            using HttpResponseMessage response = await http
                .SendAsync(request, cancellationToken)
                .ConfigureAwait(false);

            if (response.IsSuccessStatusCode)
            {
                _log.LogInformation("Device signed out in the cloud (status={Status})", (int)response.StatusCode);
                return true;
            }

            _log.LogWarning(
                "Device sign-out returned {Status}; continuing with the local unpair",
                (int)response.StatusCode
            );
            return false;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Unlike PairAsync, cancellation by the caller's token is absorbed here and returns
            // false instead of throwing.
            _log.LogWarning("Device sign-out timed out; continuing with the local unpair");
            return false;
        }
        catch (Exception ex)
        {
            // Every other failure, including a client-side timeout not tied to the caller's token,
            // also returns false.
            _log.LogWarning(ex, "Device sign-out failed; continuing with the local unpair");
            return false;
        }
    }

    /// <summary>Maps an <see cref="HttpRequestException"/> to a friendlier <see cref="NetworkErrorKind"/>.</summary>
    private static NetworkErrorKind ClassifyTransport(HttpRequestException ex)
    {
        // .NET puts the underlying SocketException as InnerException for connection-level faults.
        if (ex.InnerException is SocketException sx)
        {
            // Only these five socket errors mean NoInternet. Any other socket error, or an inner
            // exception that is not a SocketException, falls through to Transport.
            switch (sx.SocketErrorCode)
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

    private static async Task<string> SafeReadServerMessageAsync(
        HttpResponseMessage response,
        CancellationToken ct
    )
    {
        try
        {
            string body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // An empty or whitespace body gives an empty message.
            if (string.IsNullOrWhiteSpace(body)) return string.Empty;

            // Best-effort parse for common error envelopes.
            try
            {
                using JsonDocument doc = JsonDocument.Parse(body);
                // "error" is tried before "message", and the first string-valued one wins. For
                // example, {"error":"expired","message":"x"} returns "expired". A non-object root
                // matches nothing and falls back to the raw text.
                foreach (string name in _serverMessageNames)
                {
                    if (doc.RootElement.ValueKind == JsonValueKind.Object
                        && doc.RootElement.TryGetProperty(name, out JsonElement el)
                        && el.ValueKind == JsonValueKind.String)
                    {
                        return el.GetString() ?? string.Empty;
                    }
                }
            }
            catch (JsonException) { /* not JSON; fall through to raw text */ }

            // Cap at 500 chars so logs don't get unbounded.
            return body.Length > 500 ? body[..500] : body;
        }
        catch
        {
            // Any failure while reading the body, cancellation included, yields an empty message
            // instead of an exception.
            return string.Empty;
        }
    }
}
