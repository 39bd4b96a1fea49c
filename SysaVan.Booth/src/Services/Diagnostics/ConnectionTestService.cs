/*
 * Measures upload speed for an event. It presigns two upload URLs through the device media API,
 * then PUTs random payloads to both in parallel under a wall-clock budget. Acknowledged bytes and
 * elapsed time are converted into megabits per second. Any non-Ok presign result ends the run with
 * a failed ConnectionTestResult before any payload is built. A nested HttpContent counts bytes as
 * they reach the socket, so a run that hits the budget can still yield an estimate. Full-success
 * rates, and budget estimates above a minimum byte count, are passed to the throughput provider.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services.Upload;

namespace SysaVan.Booth.Services.Diagnostics;

public sealed class ConnectionTestService : IConnectionTestService
{
    /// <summary>
    /// Budget for the PUT phase; also used when the internal constructor receives a zero or
    /// negative timeout.
    /// </summary>
    private static readonly TimeSpan _defaultTestTimeout = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Floor on elapsed time so Mbps never divides by zero; anything under 1 ms is treated as 1 ms.
    /// </summary>
    private static readonly TimeSpan _minElapsed = TimeSpan.FromMilliseconds(1);
    private const int StreamCount = 2;
    /// <summary>
    /// 10 MiB = 10,485,760 bytes requested per stream, so two streams request 20,971,520 bytes in
    /// total.
    /// </summary>
    private const int PerStreamBytes = 10 * 1024 * 1024;
    /// <summary>
    /// 256 KiB = 262,144 bytes; a budget-hit run that sent fewer bytes gets no Mbps estimate.
    /// </summary>
    internal const long MinimumEstimateBytes = 256L * 1024;
    /// <summary>
    /// Write size used by CountingContent, so a 10 MiB payload goes out in 160 writes, each
    /// reported to onSent.
    /// </summary>
    private const int SendChunkBytes = 64 * 1024;

    private readonly IDeviceMediaApiClient _api;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IUploadThroughputProvider _throughput;
    private readonly ILogger<ConnectionTestService> _log;
    private readonly TimeSpan _testTimeout;

    public ConnectionTestService(
        IDeviceMediaApiClient api,
        IHttpClientFactory httpClientFactory,
        IUploadThroughputProvider throughput,
        ILogger<ConnectionTestService> log)
        : this(api, httpClientFactory, throughput, log, _defaultTestTimeout)
    { }

    /// <summary>
    /// Lets a caller set a custom PUT budget; a non-positive value falls back to the 20 s default.
    /// </summary>
    internal ConnectionTestService(
        IDeviceMediaApiClient api,
        IHttpClientFactory httpClientFactory,
        IUploadThroughputProvider throughput,
        ILogger<ConnectionTestService> log,
        TimeSpan testTimeout)
    {
        _api = api;
        _httpClientFactory = httpClientFactory;
        _throughput = throughput;
        _log = log;
        _testTimeout = testTimeout > TimeSpan.Zero ? testTimeout : _defaultTestTimeout;
    }

    /// <summary>
    /// Returns success with Mbps only when every stream's PUT got a 2xx; otherwise it returns
    /// failure with a reason and, on budget expiry, possibly an estimate.
    /// </summary>
    public async Task<ConnectionTestResult> RunAsync(string eventId, CancellationToken ct)
    {
        _log.LogInformation(
            "Upload Speed Test: starting for event {EventId} ({Streams} streams x {PerStream} bytes)",
            eventId, StreamCount, PerStreamBytes);

        // 1. Presign sequentially for both streams up front.
        var presigns = new List<SpeedTestPresignResponse>(StreamCount);
        for (var i = 0; i < StreamCount; i++)
        {
            // Each stream gets its own presign call, made one after another with the caller's
            // token and no budget.
            switch (await _api.PresignSpeedTestAsync(eventId, PerStreamBytes, ct).ConfigureAwait(false))
            {
                case SpeedTestPresignResult.Ok ok:
                    presigns.Add(ok.Response);
                    break;
                // Every non-Ok case returns immediately with success false and no Mbps, discarding
                // any presign already obtained.
                case SpeedTestPresignResult.SubscriptionRequired:
                    return new ConnectionTestResult(false, null, "subscription required");
                case SpeedTestPresignResult.Unauthorized:
                    return new ConnectionTestResult(false, null, "not signed in");
                case SpeedTestPresignResult.Forbidden forbidden:
                    return new ConnectionTestResult(false, null, forbidden.Message ?? "forbidden");
                case SpeedTestPresignResult.EventNotFound:
                    return new ConnectionTestResult(false, null, "event not found");
                case SpeedTestPresignResult.ValidationError validation:
                    return new ConnectionTestResult(false, null, validation.Message ?? $"bad request ({validation.StatusCode})");
                case SpeedTestPresignResult.NetworkError network:
                    return new ConnectionTestResult(false, null,
                        network.Kind == NetworkErrorKind.NoInternet ? "offline" : "network error");
                case SpeedTestPresignResult.ServerError serverError:
                    return new ConnectionTestResult(false, null, $"server error ({serverError.StatusCode})");
                default:
                    return new ConnectionTestResult(false, null, "unknown presign result");
            }
        }

        // 2. Random (incompressible) payloads, generated outside the stopwatch so generation cost can't
        //    depress the result. One per stream, sized as presigned.
        var payloads = new byte[StreamCount][];
        for (var i = 0; i < StreamCount; i++)
        {
            // Payload length comes from the presign's SizeBytes, not PerStreamBytes, so the
            // server's answer sets the upload size.
            payloads[i] = new byte[presigns[i].SizeBytes];
            System.Security.Cryptography.RandomNumberGenerator.Fill(payloads[i]);
        }

        using var runCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Wall-clock budget for the PUT phase. runCts doesn't affect the separate presign HTTP
        // calls above; the user's own CancellationToken must still propagate as a real cancel.
        runCts.CancelAfter(_testTimeout);
        // Bytes of streams whose PUT was acknowledged with a success status.
        long completedBytes = 0;
        // Bytes actually handed to the socket, updated by CountingContent after each chunk.
        long sentBytes = 0;
        // Both streams call this concurrently, hence the atomic add.
        void OnSent(int written) => Interlocked.Add(ref sentBytes, written);
        // Compared against completedBytes after the run to detect a stream that did not succeed.
        var totalExpected = presigns.Sum(p => p.SizeBytes);

        var sw = Stopwatch.StartNew();
        try
        {
            try
            {
                var tasks = new Task[StreamCount];
                for (var i = 0; i < StreamCount; i++)
                {
                    // Each lambda gets its own copy of the index, so each stream reports its own
                    // payload length.
                    var captured = i;
                    tasks[i] = PutOneAsync(
                        presigns[captured],
                        payloads[captured],
                        () => Interlocked.Add(ref completedBytes, payloads[captured].Length),
                        OnSent,
                        runCts.Token);
                }
                // A cancellation or HttpRequestException from either stream surfaces here and is
                // handled by the filters below.
                await Task.WhenAll(tasks).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (runCts.IsCancellationRequested && !ct.IsCancellationRequested)
            {
                // The budget expired while the user's token did not fire. Estimate from bytes already
                // written to the socket; a run with too few writes has no estimate and is still reported
                // as too slow.
                var sentSoFar = Interlocked.Read(in sentBytes);
                // Example: 5,000,000 bytes sent by a 20 s budget gives 5,000,000 × 8 / 20 /
                // 1,000,000 = 2.0 Mbps; 100,000 bytes gives null.
                var atBudgetMbps = sentSoFar < MinimumEstimateBytes
                    ? (double?)null
                    : Mbps(sentSoFar, sw.Elapsed);
                if (atBudgetMbps is { } m) _throughput.RecordTestResult(m);
                _log.LogWarning(
                    "Upload Speed Test: hit {Budget}s budget -- reporting connection too slow ({Sent} bytes sent, {Estimate})",
                    _testTimeout.TotalSeconds, sentSoFar,
                    atBudgetMbps is { } mb ? string.Create(CultureInfo.InvariantCulture, $"about {mb:F1} Mbps") : "too few for an estimate");
                return new ConnectionTestResult(false, atBudgetMbps, "connection too slow");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Cancellation by the caller propagates instead of being reported as a slow
                // connection.
                throw;
            }
            catch (HttpRequestException ex)
            {
                _log.LogWarning(ex, "Upload Speed Test: transport failure mid-PUT");
                return new ConnectionTestResult(false, null, "transport error");
            }
        }
        finally
        {
            // The stopwatch is stopped on every exit path, so the final rate excludes logging and
            // result handling.
            sw.Stop();
        }

        // A non-2xx on one stream leaves completedBytes short, e.g. 10,485,760 of 20,971,520, and
        // no rate is reported.
        if (completedBytes != totalExpected)
        {
            _log.LogWarning("Upload Speed Test: only {Done}/{Total} bytes acked -- reporting partial upload",
                completedBytes, totalExpected);
            return new ConnectionTestResult(false, null, "partial upload");
        }

        // Example: 20,971,520 bytes in 4 s gives 20,971,520 × 8 / 4 / 1,000,000 ≈ 41.9 Mbps.
        var mbps = Mbps(completedBytes, sw.Elapsed);
        _throughput.RecordTestResult(mbps);
        _log.LogInformation(
            "Upload Speed Test: ok, {Mbps:F1} Mbps over {Elapsed} ms across {Streams} streams ({Bytes} bytes)",
            mbps, sw.Elapsed.TotalMilliseconds, StreamCount, completedBytes);
        return new ConnectionTestResult(true, mbps, null);
    }

    /// <summary>
    /// Decimal megabits per second (1,000,000 bits), using the clamped elapsed time.
    /// </summary>
    private static double Mbps(long bytes, TimeSpan elapsed)
    {
        var secs = (elapsed < _minElapsed ? _minElapsed : elapsed).TotalSeconds;
        return bytes * 8.0 / secs / 1_000_000.0;
    }

    /// An HttpContent that reports every chunk it hands to the socket via `onSent`.
    private sealed class CountingContent : HttpContent
    {
        private byte[] payload;
        private Action<int> onSent;

        public CountingContent(byte[] payload, Action<int> onSent)
        {
            this.payload = payload;
            this.onSent = onSent;
        }

        /// <summary>
        /// Writes the payload in SendChunkBytes pieces and reports each piece only after its
        /// WriteAsync completes, so sentBytes counts data already accepted by the stream.
        /// </summary>
        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken cancellationToken)
        {
            var offset = 0;
            while (offset < payload.Length)
            {
                var toSend = Math.Min(SendChunkBytes, payload.Length - offset);
                await stream.WriteAsync(payload.AsMemory(offset, toSend), cancellationToken).ConfigureAwait(false);
                onSent(toSend);
                offset += SendChunkBytes;
            }
        }

        /// <summary>
        /// Overload without a token writes the same chunks with no cancellation.
        /// </summary>
        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context)
            => SerializeToStreamAsync(stream, context, CancellationToken.None);

        /// <summary>
        /// Length is known up front, so the request can carry a fixed Content-Length instead of a
        /// chunked body.
        /// </summary>
        protected override bool TryComputeLength(out long length)
        {
            length = payload.Length;
            return true;
        }
    }

    private async Task PutOneAsync(
        SpeedTestPresignResponse presign,
        byte[] payload,
        Action onSuccess,
        Action<int> onSent,
        CancellationToken ct)
    {
        // Uses the named client configuration registered for uploads.
        var client = _httpClientFactory.CreateClient("SysaVan.S3Upload");
        using var content = new CountingContent(payload, onSent);
        content.Headers.ContentType = MediaTypeHeaderValue.Parse("application/octet-stream");
        content.Headers.ContentLength = payload.Length;
        using var request = new HttpRequestMessage(HttpMethod.Put, presign.Url) { Content = content };

        // ResponseHeadersRead returns as soon as the status line and headers arrive; the response
        // body is never read.
        using var response = await client
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
        {
            // Adds this stream's full payload length to completedBytes.
            onSuccess();
        }
        else
        {
            // Failed/non-2xx streams contribute no bytes.
            _log.LogWarning("Upload Speed Test: S3 PUT returned {Status} (stream's bytes will not be counted)",
                (int)response.StatusCode);
        }
    }
}
