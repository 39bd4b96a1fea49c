/*
 * Calls three device media endpoints over a named HttpClient and turns almost every outcome into a
 * result record instead of an exception. Each public method creates a client from the factory,
 * posts a JSON body with camelCase naming, and converts transport failures into a NetworkError
 * case, while caller cancellation is rethrown. When a response arrives, a per-endpoint mapper
 * switches on the status code. For most non-success codes it reads the error body through
 * TryReadErrorAsync. On success it checks the body for required fields before returning Ok. The
 * response is disposed once mapping finishes, and calls share only the factory, the logger and the
 * static JSON options.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Models;

namespace SysaVan.Booth.Services.Upload;

/// <summary>
/// HTTP implementation of <see cref="IDeviceMediaApiClient"/>. Holds a named
/// <see cref="HttpClient"/> checked out from <see cref="IHttpClientFactory"/>
/// under the <see cref="HttpClientName"/> name.
///
/// <para>
/// The client is responsible for exactly three things on top of a plain
/// HttpClient call:
/// </para>
/// <list type="number">
/// <item>Classify HTTP status + error-body into a <see cref="PresignResult"/> /
///   <see cref="ConfirmResult"/>.</item>
/// <item>Deserialize the 200 body into the matching response record.</item>
/// <item>Translate transport exceptions (timeout / no-internet / generic)
///   into <see cref="NetworkErrorKind"/>; only caller cancellation escapes
///   past this boundary.</item>
/// </list>
/// </summary>
public sealed class DeviceMediaApiClient : IDeviceMediaApiClient
{
    /// <summary>
    /// Public so that the code registering the named client can use the same string; every call
    /// here asks the factory for exactly this name.
    /// </summary>
    public const string HttpClientName = "SysaVan.Authenticated";

    /// <summary>
    /// Relative paths with no leading slash, so HttpClient resolves them against the named client's
    /// BaseAddress; they are appended to its path only when that address ends in a slash.
    /// </summary>
    private const string PresignPath = "api/v1/devices/me/media/upload-url";
    private const string ConfirmPath = "api/v1/devices/me/media/confirm";
    private const string SpeedTestPresignPath = "api/v1/devices/me/media/speed-test-url";

    /// <summary>
    /// One static instance is used for request serialization, response deserialization and
    /// error-body parsing, so all three see the same camelCase mapping. Properties with an explicit
    /// JsonPropertyName keep that name regardless of the policy.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// Only the factory is kept, not a client; each call creates its own client, and the factory
    /// manages the underlying handlers.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<DeviceMediaApiClient> _log;

    public DeviceMediaApiClient(
        IHttpClientFactory httpClientFactory,
        ILogger<DeviceMediaApiClient> log)
    {
        _httpClientFactory = httpClientFactory;
        _log = log;
    }

    public async Task<PresignResult> PresignAsync(PresignMediaRequest request, CancellationToken cancellationToken)
    {
        // A fresh client per call is cheap with IHttpClientFactory. Any base address, headers or
        // timeout come from the named registration, not from this class.
        var client = _httpClientFactory.CreateClient(HttpClientName);

        HttpResponseMessage response;
        try
        {
            // PostAsJsonAsync returns normally for any status code, including 4xx and 5xx; only
            // transport failures and cancellation throw, so status handling happens entirely in
            // the mapper below.
            response = await client
                .PostAsJsonAsync(PresignPath, request, _jsonOptions, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (TaskCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Caller cancelled (drain loop shutdown); rethrow so the drain
            // loop's cancellation logic handles it, don't convert to NetworkError.
            throw;
        }
        catch (TaskCanceledException ex)
        {
            // A TaskCanceledException that the caller's token did not cause is treated as the
            // client timeout. This clause must stay after the filtered one above, or a shutdown
            // would be reported as a timeout.
            _log.LogWarning(ex, "Presign request timed out for event {EventId} key {LocalMediaKey}",
                request.EventId, request.LocalMediaKey);
            return new PresignResult.NetworkError(NetworkErrorKind.Timeout);
        }
        catch (HttpRequestException ex)
        {
            // Narrows the failure to NoInternet or Transport by looking at the inner socket error.
            var kind = ClassifyTransport(ex);
            _log.LogWarning(ex, "Presign transport error ({Kind}) for event {EventId} key {LocalMediaKey}",
                kind, request.EventId, request.LocalMediaKey);
            return new PresignResult.NetworkError(kind);
        }
        catch (Exception ex)
        {
            // Any other exception, for example one thrown while serializing the request, is logged
            // at error level and still reported as a Transport network error rather than thrown.
            _log.LogError(ex, "Presign unexpected error for event {EventId} key {LocalMediaKey}",
                request.EventId, request.LocalMediaKey);
            return new PresignResult.NetworkError(NetworkErrorKind.Transport);
        }

        // The response is disposed only after the mapper has finished reading its content,
        // including any error body.
        using (response)
        {
            return await MapPresignResponseAsync(response, request, cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task<SpeedTestPresignResult> PresignSpeedTestAsync(string eventId, int sizeBytes, CancellationToken cancellationToken)
    {
        var client = _httpClientFactory.CreateClient(HttpClientName);
        // For example, 1048576 is sent unchanged, while 0 or -1 becomes null. Because the options
        // do not ignore nulls, null is written as a JSON null for sizeBytes.
        var body = new SpeedTestPresignRequestBody
        {
            EventId = eventId,
            // sizeBytes <= 0 lets the cloud use its own default --
            // we never send 0.
            SizeBytes = sizeBytes > 0 ? sizeBytes : null,
        };

        HttpResponseMessage response;
        try
        {
            response = await client
                .PostAsJsonAsync(SpeedTestPresignPath, body, _jsonOptions, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (TaskCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Caller cancelled -- let it propagate so the caller
            // unwinds cleanly on shutdown.
            throw;
        }
        catch (TaskCanceledException ex)
        {
            _log.LogWarning(ex, "Speed-test presign timed out for event {EventId}", eventId);
            // Same timeout rule as presign: the caller's token was not cancelled, so the
            // cancellation came from the client side.
            return new SpeedTestPresignResult.NetworkError(NetworkErrorKind.Timeout);
        }
        catch (HttpRequestException ex)
        {
            var kind = ClassifyTransport(ex);
            _log.LogWarning(ex, "Speed-test presign transport error ({Kind}) for event {EventId}", kind, eventId);
            return new SpeedTestPresignResult.NetworkError(kind);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Speed-test presign unexpected error for event {EventId}", eventId);
            return new SpeedTestPresignResult.NetworkError(NetworkErrorKind.Transport);
        }

        using (response)
        {
            return await MapSpeedTestPresignResponseAsync(response, eventId, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Has the same status layout as the presign mapper but a smaller set of cases. Here 404 means
    /// EventNotFound, and 409 and 429 have no special handling, so they fall to the default branch
    /// as ServerError.
    /// </summary>
    private async Task<SpeedTestPresignResult> MapSpeedTestPresignResponseAsync(
        HttpResponseMessage response,
        string eventId,
        CancellationToken ct)
    {
        // The numeric status is captured once so that the result records which carry a status code
        // get it as an int.
        var status = (int)response.StatusCode;
        switch (response.StatusCode)
        {
            // 401 and 402 are classified without reading the body; the status alone decides the
            // result.
            case HttpStatusCode.Unauthorized:
                _log.LogWarning("Speed-test presign returned 401 for event {EventId}", eventId);
                return new SpeedTestPresignResult.Unauthorized();

            case HttpStatusCode.PaymentRequired:
                _log.LogWarning("Speed-test presign returned 402 for event {EventId}", eventId);
                return new SpeedTestPresignResult.SubscriptionRequired();

            case HttpStatusCode.Forbidden:
            {
                var err = await TryReadErrorAsync(response, ct).ConfigureAwait(false);
                _log.LogWarning("Speed-test presign returned 403 for event {EventId}: {Message}", eventId, err?.Message);
                return new SpeedTestPresignResult.Forbidden(err?.Message);
            }

            case HttpStatusCode.NotFound:
            {
                var err = await TryReadErrorAsync(response, ct).ConfigureAwait(false);
                _log.LogWarning("Speed-test presign returned 404 for event {EventId}: {Message}", eventId, err?.Message);
                return new SpeedTestPresignResult.EventNotFound(err?.Message);
            }

            case HttpStatusCode.BadRequest:
            {
                var err = await TryReadErrorAsync(response, ct).ConfigureAwait(false);
                _log.LogError("Speed-test presign returned 400 for event {EventId}: {Message}", eventId, err?.Message);
                return new SpeedTestPresignResult.ValidationError(status, err?.Message);
            }

            // Handles every status not listed above. For example, 500, 409 or 429 become
            // ServerError with that status, and only 2xx codes go on to body parsing.
            default:
                if (!response.IsSuccessStatusCode)
                {
                    var err = await TryReadErrorAsync(response, ct).ConfigureAwait(false);
                    _log.LogWarning("Speed-test presign returned {Status} for event {EventId}: {Message}",
                        status, eventId, err?.Message);
                    return new SpeedTestPresignResult.ServerError(status, err?.Message);
                }

                SpeedTestPresignResponse? body;
                try
                {
                    // A body that is not valid JSON, including an empty one, throws JsonException
                    // and is reported as a malformed response.
                    body = await response.Content
                        .ReadFromJsonAsync<SpeedTestPresignResponse>(_jsonOptions, ct)
                        .ConfigureAwait(false);
                }
                catch (JsonException ex)
                {
                    _log.LogError(ex, "Speed-test presign 200 body did not parse for event {EventId}", eventId);
                    return new SpeedTestPresignResult.ServerError(status, "Malformed presign response");
                }

                // A success with no URL or a non-positive size cannot be used for a speed test. It
                // is therefore reported as a ServerError with the real status, so Ok always
                // carries both fields.
                if (body is null || string.IsNullOrEmpty(body.Url) || body.SizeBytes <= 0)
                {
                    _log.LogError("Speed-test presign 200 body missing url/sizeBytes for event {EventId}", eventId);
                    return new SpeedTestPresignResult.ServerError(status, "Empty presign response");
                }

                return new SpeedTestPresignResult.Ok(body);
        }
    }

    public async Task<ConfirmResult> ConfirmAsync(ConfirmMediaRequest request, CancellationToken cancellationToken)
    {
        // Follows the same send-and-catch shape as PresignAsync, but maps into ConfirmResult.
        var client = _httpClientFactory.CreateClient(HttpClientName);

        HttpResponseMessage response;
        try
        {
            response = await client
                .PostAsJsonAsync(ConfirmPath, request, _jsonOptions, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (TaskCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The caller's own cancellation propagates unchanged, as in the other two send
            // methods.
            throw;
        }
        catch (TaskCanceledException ex)
        {
            _log.LogWarning(ex, "Confirm request timed out for event {EventId} key {LocalMediaKey}",
                request.EventId, request.LocalMediaKey);
            return new ConfirmResult.NetworkError(NetworkErrorKind.Timeout);
        }
        catch (HttpRequestException ex)
        {
            var kind = ClassifyTransport(ex);
            _log.LogWarning(ex, "Confirm transport error ({Kind}) for event {EventId} key {LocalMediaKey}",
                kind, request.EventId, request.LocalMediaKey);
            return new ConfirmResult.NetworkError(kind);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Confirm unexpected error for event {EventId} key {LocalMediaKey}",
                request.EventId, request.LocalMediaKey);
            return new ConfirmResult.NetworkError(NetworkErrorKind.Transport);
        }

        using (response)
        {
            return await MapConfirmResponseAsync(response, request, cancellationToken).ConfigureAwait(false);
        }
    }

    // -------------------------------------------------------------------------
    // Mapping
    // -------------------------------------------------------------------------

    private async Task<PresignResult> MapPresignResponseAsync(HttpResponseMessage response, PresignMediaRequest request, CancellationToken ct)
    {
        // Most specific error codes are matched by exact, case-sensitive string comparison, and a
        // code that is not recognized under a known status falls back to ServerError. For example,
        // 409 with code "other" becomes ServerError(409, message).
        var status = (int)response.StatusCode;
        switch (response.StatusCode)
        {
            case HttpStatusCode.Unauthorized:
                _log.LogWarning("Presign returned 401 for event {EventId}", request.EventId);
                return new PresignResult.Unauthorized();

            case HttpStatusCode.PaymentRequired:
                _log.LogWarning("Presign returned 402 for event {EventId}", request.EventId);
                return new PresignResult.SubscriptionRequired();

            case HttpStatusCode.Forbidden:
            {
                var err = await TryReadErrorAsync(response, ct).ConfigureAwait(false);
                _log.LogWarning("Presign returned 403 for event {EventId}: {Message}", request.EventId, err?.Message);
                // Presign's Forbidden keeps both message and code, while the speed-test and
                // confirm variants keep only the message.
                return new PresignResult.Forbidden(err?.Message, err?.Code);
            }

            case HttpStatusCode.NotFound:
            {
                var err = await TryReadErrorAsync(response, ct).ConfigureAwait(false);
                // Only the exact code parent_not_found becomes ParentNotFound. A missing or
                // unparsable body leaves err null, the comparison is false, and the 404 becomes
                // ServerError(404).
                if (string.Equals(err?.Code, "parent_not_found", StringComparison.Ordinal))
                {
                    _log.LogWarning(
                        "Presign returned 404 parent_not_found for event {EventId} key {LocalMediaKey} parent {ParentKey}",
                        request.EventId, request.LocalMediaKey, request.ParentLocalMediaKey);
                    return new PresignResult.ParentNotFound(err?.Message);
                }
                _log.LogWarning("Presign returned 404 for event {EventId}: {Message}", request.EventId, err?.Message);
                return new PresignResult.ServerError(status, err?.Message);
            }

            case HttpStatusCode.Conflict:
            {
                var err = await TryReadErrorAsync(response, ct).ConfigureAwait(false);
                // The three recognized 409 codes are checked in turn; a missing body or any other
                // code ends in ServerError(409).
                if (string.Equals(err?.Code, "verification_in_progress", StringComparison.Ordinal))
                {
                    _log.LogInformation(
                        "Presign returned 409 verification_in_progress for event {EventId} key {LocalMediaKey}",
                        request.EventId, request.LocalMediaKey);
                    return new PresignResult.VerificationInProgress(err?.Message);
                }
                if (string.Equals(err?.Code, "parent_not_ready", StringComparison.Ordinal))
                {
                    _log.LogInformation(
                        "Presign returned 409 parent_not_ready for event {EventId} key {LocalMediaKey} parent {ParentKey}",
                        request.EventId, request.LocalMediaKey, request.ParentLocalMediaKey);
                    return new PresignResult.ParentNotReady(err?.Message);
                }
                if (string.Equals(err?.Code, "media_removed", StringComparison.Ordinal))
                {
                    _log.LogWarning(
                        "Presign returned 409 media_removed for event {EventId} key {LocalMediaKey}",
                        request.EventId, request.LocalMediaKey);
                    return new PresignResult.MediaRemoved(err?.Message);
                }
                _log.LogWarning("Presign returned 409 with unexpected body for event {EventId}: code={Code}",
                    request.EventId, err?.Code);
                return new PresignResult.ServerError(status, err?.Message);
            }

            case HttpStatusCode.BadRequest:
            {
                var err = await TryReadErrorAsync(response, ct).ConfigureAwait(false);
                // Surface the server's lifecycle code so callers can react
                // to an event that no longer accepts uploads.
                if (EventLifecycleRefusal.IsLifecycleRefusal(err?.Code))
                {
                    _log.LogWarning(
                        "Presign returned 400 {Code} for event {EventId} key {LocalMediaKey}: {Message}",
                        err!.Code, request.EventId, request.LocalMediaKey, err.Message);
                }
                else
                {
                    _log.LogError("Presign returned 400 for event {EventId} key {LocalMediaKey}: {Message}",
                        request.EventId, request.LocalMediaKey, err?.Message);
                }
                return new PresignResult.ValidationError(status, err?.Message, Code: err?.Code);
            }

            case HttpStatusCode.TooManyRequests:
            {
                var err = await TryReadErrorAsync(response, ct).ConfigureAwait(false);
                // isQuota is false when the body did not parse, so a bare 429 with no body is
                // reported as ServerError(429).
                var isQuota = err is not null && string.Equals(err.Code, "storage_quota_exceeded", StringComparison.Ordinal);
                // StorageQuotaExceeded is returned only when the details payload is present, so
                // consumers of that case always receive the usage, limit and plan fields.
                if (isQuota && err!.Details is not null)
                {
                    _log.LogWarning(
                        "Presign returned 429 storage_quota_exceeded for event {EventId} key {LocalMediaKey}: used={Used}, limit={Limit}, plan={PlanType}",
                        request.EventId, request.LocalMediaKey,
                        err.Details.StorageUsedBytes, err.Details.StorageLimitBytes, err.Details.PlanType);
                    return new PresignResult.StorageQuotaExceeded(err.Details);
                }
                if (isQuota)
                {
                    // Code present but Details missing -- treat as transient
                    // so the next drain pass retries.
                    _log.LogError(
                        "Presign returned 429 storage_quota_exceeded for event {EventId} with missing details payload -- contract drift; falling through to transient retry",
                        request.EventId);
                    return new PresignResult.ServerError(status, err?.Message);
                }
                _log.LogWarning("Presign returned 429 with unknown code for event {EventId}: code={Code}",
                    request.EventId, err?.Code);
                return new PresignResult.ServerError(status, err?.Message);
            }

            default:
                // A non-success status without its own case, for example 500 or 503, becomes
                // ServerError carrying that status and any parsed message.
                if (!response.IsSuccessStatusCode)
                {
                    var err = await TryReadErrorAsync(response, ct).ConfigureAwait(false);
                    _log.LogWarning("Presign returned {Status} for event {EventId}: {Message}",
                        status, request.EventId, err?.Message);
                    return new PresignResult.ServerError(status, err?.Message);
                }

                PresignMediaResponse? body;
                try
                {
                    body = await response.Content
                        .ReadFromJsonAsync<PresignMediaResponse>(_jsonOptions, ct)
                        .ConfigureAwait(false);
                }
                catch (JsonException ex)
                {
                    _log.LogError(ex, "Presign 200 body did not parse for event {EventId}", request.EventId);
                    return new PresignResult.ServerError(status, "Malformed presign response");
                }

                // Deserialization yields null when the body is the JSON literal null. That is
                // reported separately from a parse failure.
                if (body is null)
                {
                    _log.LogError("Presign 200 body parsed to null for event {EventId}", request.EventId);
                    return new PresignResult.ServerError(status, "Empty presign response");
                }

                // AlreadyUploaded is compared with true because it may be null. Both null and
                // false continue to the fresh-upload checks below.
                if (body.AlreadyUploaded == true)
                {
                    // The short-circuit result needs a cloud media id to stand in for a completed
                    // upload, so a missing id turns it into ServerError instead.
                    if (string.IsNullOrEmpty(body.CloudMediaId))
                    {
                        _log.LogError(
                            "Presign returned alreadyUploaded:true but cloudMediaId is empty for event {EventId} key {LocalMediaKey}",
                            request.EventId, request.LocalMediaKey);
                        return new PresignResult.ServerError(status, "alreadyUploaded:true without cloudMediaId");
                    }
                    _log.LogInformation(
                        "Presign short-circuit alreadyUploaded for event {EventId} key {LocalMediaKey} -> cloudMediaId {CloudMediaId}",
                        request.EventId, request.LocalMediaKey, body.CloudMediaId);
                    return new PresignResult.AlreadyUploaded(body.CloudMediaId, body.S3Key, body.SentToAi);
                }

                // Without the already-uploaded flag, a success response must carry an upload URL.
                // Otherwise Ok would reach the caller with nothing to upload to.
                if (string.IsNullOrEmpty(body.UploadUrl))
                {
                    _log.LogError(
                        "Presign returned 200 with no uploadUrl and no alreadyUploaded flag for event {EventId} key {LocalMediaKey}",
                        request.EventId, request.LocalMediaKey);
                    return new PresignResult.ServerError(status, "Missing uploadUrl on fresh presign");
                }

                return new PresignResult.Ok(body);
        }
    }

    /// <summary>
    /// Mirrors the presign mapper for confirm, with different status rules. Any 404 means
    /// MediaNotFound regardless of its code, 422 is handled here, and 409 recognizes only
    /// verification_in_progress.
    /// </summary>
    private async Task<ConfirmResult> MapConfirmResponseAsync(HttpResponseMessage response, ConfirmMediaRequest request, CancellationToken ct)
    {
        var status = (int)response.StatusCode;
        switch (response.StatusCode)
        {
            case HttpStatusCode.Unauthorized:
                _log.LogWarning("Confirm returned 401 for event {EventId}", request.EventId);
                return new ConfirmResult.Unauthorized();

            case HttpStatusCode.PaymentRequired:
                _log.LogWarning("Confirm returned 402 for event {EventId}", request.EventId);
                return new ConfirmResult.SubscriptionRequired();

            case HttpStatusCode.Forbidden:
            {
                var err = await TryReadErrorAsync(response, ct).ConfigureAwait(false);
                _log.LogWarning("Confirm returned 403 for event {EventId}: {Message}", request.EventId, err?.Message);
                return new ConfirmResult.Forbidden(err?.Message);
            }

            case HttpStatusCode.NotFound:
            {
                var err = await TryReadErrorAsync(response, ct).ConfigureAwait(false);
                _log.LogWarning(
                    "Confirm returned 404 media_not_found for event {EventId} key {LocalMediaKey}",
                    request.EventId, request.LocalMediaKey);
                // The body is read only for its message; the code is not checked, so any 404 body,
                // or none, gives MediaNotFound.
                return new ConfirmResult.MediaNotFound(err?.Message);
            }

            case HttpStatusCode.UnprocessableEntity:
            {
                var err = await TryReadErrorAsync(response, ct).ConfigureAwait(false);
                if (string.Equals(err?.Code, "upload_not_found", StringComparison.Ordinal))
                {
                    _log.LogWarning(
                        "Confirm returned 422 upload_not_found for event {EventId} key {LocalMediaKey}",
                        request.EventId, request.LocalMediaKey);
                    return new ConfirmResult.UploadNotFound(err?.Message);
                }

                _log.LogWarning("Confirm returned 422 with unexpected body for event {EventId}: code={Code}",
                    request.EventId, err?.Code);
                // For any 422 other than upload_not_found, ValidationError is built with a null
                // code, so the server's code reaches only the log.
                return new ConfirmResult.ValidationError(status, err?.Message, null);
            }

            case HttpStatusCode.Conflict:
            {
                var err = await TryReadErrorAsync(response, ct).ConfigureAwait(false);
                if (string.Equals(err?.Code, "verification_in_progress", StringComparison.Ordinal))
                {
                    _log.LogInformation(
                        "Confirm returned 409 verification_in_progress for event {EventId} key {LocalMediaKey}",
                        request.EventId, request.LocalMediaKey);
                    return new ConfirmResult.VerificationInProgress(err?.Message);
                }

                _log.LogWarning("Confirm returned 409 with unexpected body for event {EventId}: code={Code}",
                    request.EventId, err?.Code);
                return new ConfirmResult.ServerError(status, err?.Message);
            }

            case HttpStatusCode.BadRequest:
            {
                var err = await TryReadErrorAsync(response, ct).ConfigureAwait(false);
                // Same lifecycle-code surfacing as the presign path.
                if (EventLifecycleRefusal.IsLifecycleRefusal(err?.Code))
                {
                    _log.LogWarning(
                        "Confirm returned 400 {Code} for event {EventId} key {LocalMediaKey}: {Message}",
                        err!.Code, request.EventId, request.LocalMediaKey, err.Message);
                }
                else
                {
                    _log.LogError("Confirm returned 400 for event {EventId} key {LocalMediaKey}: {Message}",
                        request.EventId, request.LocalMediaKey, err?.Message);
                }
                return new ConfirmResult.ValidationError(status, err?.Message, Code: err?.Code);
            }

            default:
                // Unlisted non-success statuses, including 429, become ServerError; only 2xx
                // continues to body parsing.
                if (!response.IsSuccessStatusCode)
                {
                    var err = await TryReadErrorAsync(response, ct).ConfigureAwait(false);
                    _log.LogWarning("Confirm returned {Status} for event {EventId}: {Message}",
                        status, request.EventId, err?.Message);
                    return new ConfirmResult.ServerError(status, err?.Message);
                }

                ConfirmMediaResponse? body;
                try
                {
                    body = await response.Content
                        .ReadFromJsonAsync<ConfirmMediaResponse>(_jsonOptions, ct)
                        .ConfigureAwait(false);
                }
                catch (JsonException ex)
                {
                    _log.LogError(ex, "Confirm 200 body did not parse for event {EventId}", request.EventId);
                    return new ConfirmResult.ServerError(status, "Malformed confirm response");
                }

                // A successful confirm must name the cloud media id. A null body or an empty id is
                // turned into ServerError so that Ok always holds one.
                if (body is null || string.IsNullOrEmpty(body.CloudMediaId))
                {
                    _log.LogError("Confirm 200 body missing cloudMediaId for event {EventId}", request.EventId);
                    return new ConfirmResult.ServerError(status, "Empty confirm response");
                }

                return new ConfirmResult.Ok(body);
        }
    }

    /// <summary>
    /// Returns null when the body is missing, not JSON, the literal null, or fails for any other
    /// reason except cancellation. Callers therefore always dereference it with ?. and rely on the
    /// status code for classification.
    /// </summary>
    private async Task<WireErrorBody?> TryReadErrorAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            return await response.Content.ReadFromJsonAsync<WireErrorBody>(_jsonOptions, ct)
                .ConfigureAwait(false);
        }
        catch (JsonException)
        {
            // Non-JSON error body (e.g. an HTML error page). We still return
            // the classification from the status code; the parsed body is
            // best-effort diagnostics.
            return null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Logged only at debug level, since the status code has already decided the outcome.
            _log.LogDebug(ex, "Failed to parse error body");
            return null;
        }
    }

    private static NetworkErrorKind ClassifyTransport(HttpRequestException ex)
    {
        // HttpRequestException.InnerException is frequently a
        // SocketException with a specific ErrorCode that tells us
        // whether there's any chance of recovery without changing
        // network state.
        if (ex.InnerException is SocketException socket)
        {
            var code = socket.SocketErrorCode;
            // These five socket errors mean the network or host cannot be reached, with
            // HostNotFound covering a failed DNS lookup. Other socket errors, such as
            // ConnectionRefused or TimedOut, and non-socket inner exceptions fall through to
            // Transport.
            if (code is SocketError.NetworkDown
                or SocketError.NetworkUnreachable
                or SocketError.HostDown
                or SocketError.HostUnreachable
                or SocketError.HostNotFound)
            {
                return NetworkErrorKind.NoInternet;
            }
        }
        // Transport is the fallback kind for every HttpRequestException not matched above.
        return NetworkErrorKind.Transport;
    }

    /// <summary>
    /// Body shape for the speed-test presign endpoint. Only the wire
    /// fields we need.
    /// </summary>
    private sealed class SpeedTestPresignRequestBody
    {
        /// <summary>
        /// The explicit names match what the camelCase policy would produce anyway, so the wire
        /// names stay fixed even if the shared options change.
        /// </summary>
        [JsonPropertyName("eventId")]
        public string EventId { get; init; } = string.Empty;

        /// <summary>
        /// Nullable so that a non-positive size from the caller can be sent as null instead of a
        /// number.
        /// </summary>
        [JsonPropertyName("sizeBytes")]
        public int? SizeBytes { get; init; }
    }
}
