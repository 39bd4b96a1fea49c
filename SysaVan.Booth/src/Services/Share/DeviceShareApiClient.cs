/*
 * Posts booth share requests (SMS, email, QR and the AI-collection variants) as camelCase JSON
 * through a named HttpClient and turns HTTP and transport outcomes into a ShareSendResult. Each
 * public method builds a masked recipient label for logging and hands off to PostAsync. PostAsync
 * turns timeouts and transport errors into transient failures with status 0 and rethrows a
 * cancellation the caller requested. Received responses go to MapResponseAsync, which maps status
 * codes and error bodies (read through TryReadErrorAsync) to distinct result kinds and checks the
 * success body, requiring a short code for QR shares.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services.Logging;

namespace SysaVan.Booth.Services.Share;

public sealed class DeviceShareApiClient : IDeviceShareApiClient
{
    /// <summary>
    /// The factory resolves the client by this name on each call, so the relative paths below
    /// depend on the base address and handlers configured for that name.
    /// </summary>
    public const string HttpClientName = "SysaVan.Authenticated";

    private const string SmsPath = "api/v1/devices/me/share/sms";
    private const string EmailPath = "api/v1/devices/me/share/email";
    private const string QrPath = "api/v1/devices/me/share/qr";
    private const string AiCollectionPath = "api/v1/devices/me/share/ai-collection";

    /// <summary>
    /// Compared ordinally and exactly with the message of a 400 body on AI-collection shares; any
    /// other wording falls through to the ordinary 400 handling.
    /// </summary>
    private const string AiNotEnabledMessage = "AI is not enabled for this event";

    /// <summary>
    /// Shared by request serialization and both response readers, so outgoing properties and
    /// incoming fields are both matched in camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<DeviceShareApiClient> _log;

    public DeviceShareApiClient(IHttpClientFactory httpClientFactory, ILogger<DeviceShareApiClient> log)
    {
        _httpClientFactory = httpClientFactory;
        _log = log;
    }

    /// <summary>
    /// Phone and email are masked before they enter the label, which appears in each log line for
    /// the request; QR labels carry the event ID unmasked.
    /// </summary>
    public Task<ShareSendResult> SendSmsAsync(DeviceShareSmsRequest request, CancellationToken cancellationToken)
        => PostAsync(SmsPath, request, recipientLabel: "sms[" + LogScrubber.MaskPhone(request.Phone) + "]", isQr: false, cancellationToken);

    public Task<ShareSendResult> SendEmailAsync(DeviceShareEmailRequest request, CancellationToken cancellationToken)
        => PostAsync(EmailPath, request, recipientLabel: "email[" + LogScrubber.MaskEmail(request.Email) + "]", isQr: false, cancellationToken);

    public Task<ShareSendResult> MintQrShareAsync(DeviceShareQrRequest request, CancellationToken cancellationToken)
        => PostAsync(QrPath, request, recipientLabel: "qr[" + request.EventId + "]", isQr: true, cancellationToken);

    public Task<ShareSendResult> ShareAiCollectionAsync(DeviceShareAiCollectionRequest request, CancellationToken cancellationToken)
    {
        // This method is not async, so a null request or an unrecognized subtype throws straight
        // to the caller instead of coming back inside the returned task.
        ArgumentNullException.ThrowIfNull(request);

        // All three variants post to the same path and set aiCollection, which lets a 400 be
        // recognized as AI not enabled; only the QR variant expects a short code back.
        return request switch
        {
            DeviceShareAiCollectionSmsRequest sms =>
                PostAsync(AiCollectionPath, sms, "ai-collection sms[" + LogScrubber.MaskPhone(sms.Phone) + "]", isQr: false, cancellationToken, aiCollection: true),
            DeviceShareAiCollectionEmailRequest email =>
                PostAsync(AiCollectionPath, email, "ai-collection email[" + LogScrubber.MaskEmail(email.Email) + "]", isQr: false, cancellationToken, aiCollection: true),
            DeviceShareAiCollectionQrRequest qr =>
                PostAsync(AiCollectionPath, qr, "ai-collection qr[" + qr.EventId + "]", isQr: true, cancellationToken, aiCollection: true),
            _ => throw new ArgumentException("Unknown AI collection request " + request.GetType().Name, nameof(request)),
        };
    }

    private async Task<ShareSendResult> PostAsync<TRequest>(
        string path,
        TRequest request,
        string recipientLabel,
        bool isQr,
        CancellationToken cancellationToken,
        bool aiCollection = false)
    {
        var client = _httpClientFactory.CreateClient(HttpClientName);
        HttpResponseMessage response;
        try
        {
            response = await client.PostAsJsonAsync(path, request, _jsonOptions, cancellationToken).ConfigureAwait(false);
        }
        catch (TaskCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only a cancellation the caller asked for is rethrown; a TaskCanceledException whose
            // token is not set falls to the next clause and is reported as a timeout.
            throw;
        }
        catch (TaskCanceledException ex)
        {
            _log.LogWarning(ex, "Share request timed out for {Recipient} on path {Path}", recipientLabel, path);
            // Status 0 marks a failure where no HTTP response was received; the reason strings
            // timeout, no_internet and transport tell the causes apart.
            return new ShareSendResult.TransientFailure(0, "timeout");
        }
        catch (HttpRequestException hre)
        {
            var kind = ClassifyTransport(hre);
            _log.LogWarning(hre, "Share transport error ({Kind}) for {Recipient} on path {Path}", kind, recipientLabel, path);
            return new ShareSendResult.TransientFailure(0, kind);
        }
        catch (Exception ex)
        {
            // Any other exception while sending is logged as an error but still returned as a
            // transient transport failure rather than thrown.
            _log.LogError(ex, "Share unexpected error for {Recipient} on path {Path}", recipientLabel, path);
            return new ShareSendResult.TransientFailure(0, "transport");
        }

        // The response is disposed only after MapResponseAsync has finished reading its content.
        using (response)
        {
            return await MapResponseAsync(response, recipientLabel, isQr, cancellationToken, aiCollection).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Specific statuses are checked first, then any other non-success status, then the success
    /// body; each branch logs once and returns, so this order decides which result wins.
    /// </summary>
    private async Task<ShareSendResult> MapResponseAsync(
        HttpResponseMessage response,
        string recipientLabel,
        bool isQr,
        CancellationToken ct,
        bool aiCollection = false)
    {
        // The numeric status is kept in failure results so callers can tell, for example, a 404
        // permanent failure from a 409 one.
        var status = (int)response.StatusCode;

        switch (response.StatusCode)
        {
            // 401 and 402 map to their own result kinds without reading the body.
            case System.Net.HttpStatusCode.Unauthorized:
                _log.LogWarning("Share returned 401 for {Recipient}", recipientLabel);
                return new ShareSendResult.Unauthorized();

            case System.Net.HttpStatusCode.PaymentRequired:
                _log.LogWarning("Share returned 402 for {Recipient}", recipientLabel);
                return new ShareSendResult.SubscriptionLapsed();

            case System.Net.HttpStatusCode.Forbidden:
            {
                var err403 = await TryReadErrorAsync(response, ct).ConfigureAwait(false);
                // When the body is missing, unparseable or has no message, a fixed text is used,
                // so the PermanentFailure always carries a message.
                var message = err403?.Message ?? "No permission for that event";
                _log.LogWarning("Share returned 403 for {Recipient}: {Message}", recipientLabel, message);
                return new ShareSendResult.PermanentFailure(status, message, null);
            }

            case System.Net.HttpStatusCode.NotFound:
            {
                var err404 = await TryReadErrorAsync(response, ct).ConfigureAwait(false);
                var message = err404?.Message ?? "Event not found";
                _log.LogWarning("Share returned 404 for {Recipient}: {Message}", recipientLabel, message);
                return new ShareSendResult.PermanentFailure(status, message, null);
            }

            case System.Net.HttpStatusCode.BadRequest:
            {
                var err400 = await TryReadErrorAsync(response, ct).ConfigureAwait(false);
                var message = err400?.Message ?? "Bad request";

                // Checked before the lifecycle test, so an AI-collection 400 with exactly this
                // message becomes AiNotEnabled whatever its code; on a plain SMS or email share
                // the same message stays a PermanentFailure.
                if (aiCollection && string.Equals(err400?.Message, AiNotEnabledMessage, StringComparison.Ordinal))
                {
                    _log.LogInformation("Share AI collection returned 400 for {Recipient}: {Message}", recipientLabel, message);
                    return new ShareSendResult.AiNotEnabled();
                }

                // The lifecycle check only changes the log level; both branches return a
                // PermanentFailure carrying the server's code, or null if the body had none.
                if (EventLifecycleRefusal.IsLifecycleRefusal(err400?.Code, true))
                {
                    _log.LogWarning("Share returned 400 {Code} for {Recipient}: {Message}", err400!.Code, recipientLabel, message);
                }
                else
                {
                    _log.LogError("Share returned 400 for {Recipient}: {Message}", recipientLabel, message);
                }
                return new ShareSendResult.PermanentFailure(status, message, err400?.Code);
            }

            case System.Net.HttpStatusCode.Conflict:
            {
                var err409 = await TryReadErrorAsync(response, ct).ConfigureAwait(false);
                // A 409 falls back to the reason phrase before the fixed text, e.g. an empty 409
                // body with reason Conflict yields TransientFailure(409, "Conflict").
                var message = err409?.Message ?? response.ReasonPhrase ?? "server error";

                // share_in_progress maps to InProgress, share_unknown to a permanent failure that
                // keeps the code, and any other 409 code to a transient failure.
                if (string.Equals(err409?.Code, "share_in_progress", StringComparison.Ordinal))
                {
                    _log.LogInformation("Share returned 409 share_in_progress for {Recipient}: {Message}", recipientLabel, message);
                    return new ShareSendResult.InProgress();
                }

                if (string.Equals(err409?.Code, "share_unknown", StringComparison.Ordinal))
                {
                    _log.LogWarning("Share returned 409 share_unknown for {Recipient}: {Message}", recipientLabel, message);
                    return new ShareSendResult.PermanentFailure(status, message, "share_unknown");
                }

                _log.LogWarning("Share returned {Status} for {Recipient}: {Message}", status, recipientLabel, message);
                return new ShareSendResult.TransientFailure(status, message);
            }
        }

        // Any status not handled above that is outside 2xx, e.g. 429 or 503, becomes a transient
        // failure with its status and the body or reason-phrase message.
        if (!response.IsSuccessStatusCode)
        {
            var err5xx = await TryReadErrorAsync(response, ct).ConfigureAwait(false);
            var message = err5xx?.Message ?? response.ReasonPhrase ?? "server error";
            _log.LogWarning("Share returned {Status} for {Recipient}: {Message}", status, recipientLabel, message);
            return new ShareSendResult.TransientFailure(status, message);
        }

        // A 2xx body that is not valid JSON, parses to null or reports success false is treated as
        // a transient failure, not as a completed send.
        DeviceShareResponse? body;
        try
        {
            body = await response.Content.ReadFromJsonAsync<DeviceShareResponse>(_jsonOptions, ct).ConfigureAwait(false);
        }
        catch (JsonException ex)
        {
            _log.LogError(ex, "Share 200 body did not parse for {Recipient}", recipientLabel);
            return new ShareSendResult.TransientFailure(status, "Malformed share response");
        }

        if (body is null)
        {
            _log.LogError("Share 200 body parsed to null for {Recipient}", recipientLabel);
            return new ShareSendResult.TransientFailure(status, "Empty share response");
        }

        if (!body.Success)
        {
            _log.LogWarning("Share 200 returned success:false for {Recipient}; treating as transient", recipientLabel);
            return new ShareSendResult.TransientFailure(status, "success:false on device share");
        }

        // QR shares must return a non-empty short code; other shares succeed with the returned log
        // IDs, or an empty array when that field is absent.
        if (isQr)
        {
            if (string.IsNullOrEmpty(body.ShareShortCode))
            {
                _log.LogError("QR 200 missing shareShortCode for {Recipient}", recipientLabel);
                return new ShareSendResult.TransientFailure(status, "Missing shareShortCode in QR response");
            }
            return new ShareSendResult.OkQr(body.ShareShortCode);
        }

        return new ShareSendResult.Ok(body.LogIds ?? Array.Empty<string>());
    }

    /// <summary>
    /// Best effort: malformed JSON yields null silently, other read failures are logged at debug
    /// level and yield null, but cancellation propagates so a cancelled request is not mistaken for
    /// a missing body.
    /// </summary>
    private async Task<WireErrorBody?> TryReadErrorAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            return await response.Content.ReadFromJsonAsync<WireErrorBody>(_jsonOptions, ct).ConfigureAwait(false);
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

    // A SocketException wrapped inside HttpRequestException whose code says the network or host
    // is down, unreachable or unresolvable means the box has no network. That is distinct from
    // a server-side timeout or a generic transport blip.
    private static string ClassifyTransport(HttpRequestException ex)
    {
        if (ex.InnerException is System.Net.Sockets.SocketException socketEx)
        {
            var code = socketEx.SocketErrorCode;
            if (code == System.Net.Sockets.SocketError.NetworkDown
                || code == System.Net.Sockets.SocketError.NetworkUnreachable
                || code == System.Net.Sockets.SocketError.HostDown
                || code == System.Net.Sockets.SocketError.HostUnreachable
                || code == System.Net.Sockets.SocketError.HostNotFound)
            {
                return "no_internet";
            }
        }
        // Any other inner exception or socket error code, such as a refused connection or a socket
        // timeout, is reported as a generic transport failure.
        return "transport";
    }
}
