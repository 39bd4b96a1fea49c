/*
 * Streams one HTTP GET response to disk and returns the outcome as an AssetDownloadResult instead
 * of throwing; the only exception it raises itself is for a blank target path. DownloadAsync waits
 * for headers first, then turns caller cancellation, timeouts, transport faults and non-success
 * statuses into result variants. It then copies the body in 81920-byte chunks into a sibling
 * ".dl.tmp" file. Only a non-empty temp file is moved over the target, and each failure it catches
 * after that point deletes the temp file through CleanupTemp. ClassifyTransport separates
 * unreachable-network socket errors from other transport faults.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using SysaVan.Booth.Models;
using Microsoft.Extensions.Logging;

namespace SysaVan.Booth.Services.Sync;

/// <summary>
/// Single-GET download of a signed S3 URL to local disk, with atomic-write
/// semantics (download to a temp file, rename on success). Uses an
/// <see cref="IHttpClientFactory"/>-managed <see cref="HttpClient"/> from the
/// "SysaVan.S3Download" named client.
/// </summary>
public sealed class BrandingAssetDownloader : IBrandingAssetDownloader
{
    /// <summary>
    /// CreateClient looks up the named client by this exact string, so whatever is configured under
    /// that name applies to every download.
    /// </summary>
    public const string HttpClientName = "SysaVan.S3Download";

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<BrandingAssetDownloader> _log;

    public BrandingAssetDownloader(IHttpClientFactory httpClientFactory, ILogger<BrandingAssetDownloader> log)
    {
        _httpClientFactory = httpClientFactory;
        _log = log;
    }

    public async Task<AssetDownloadResult> DownloadAsync(string signedUrl, string targetFilePath, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(signedUrl))
        {
            // A blank URL is reported as a Transport failure rather than an exception, unlike a
            // blank target path below.
            return new AssetDownloadResult.NetworkError(NetworkErrorKind.Transport);
        }
        if (string.IsNullOrWhiteSpace(targetFilePath))
        {
            throw new ArgumentException("targetFilePath is required", nameof(targetFilePath));
        }

        var directory = Path.GetDirectoryName(targetFilePath);
        if (!string.IsNullOrEmpty(directory))
        {
            // GetDirectoryName gives an empty result for a bare file name, so creation is skipped
            // and the file lands in the working directory.
            Directory.CreateDirectory(directory);
        }

        var client = _httpClientFactory.CreateClient(HttpClientName);
        HttpResponseMessage response;
        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the body is never buffered
            // whole; it is read by the copy loop, and the using block disposes the response.
            response = await client.GetAsync(signedUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (TaskCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // HttpClient also reports its own timeout as TaskCanceledException, so this filter
            // matches only when the caller's token fired.
            return new AssetDownloadResult.Cancelled();
        }
        catch (TaskCanceledException tce)
        {
            // Reached when the token was not cancelled, meaning the client's timeout expired.
            _log.LogWarning(tce, "Branding asset download timed out for {Path}", targetFilePath);
            return new AssetDownloadResult.NetworkError(NetworkErrorKind.Timeout);
        }
        catch (HttpRequestException hre)
        {
            var kind = ClassifyTransport(hre);
            _log.LogWarning(hre, "Branding asset download transport error ({Kind}) for {Path}", kind, targetFilePath);
            return new AssetDownloadResult.NetworkError(kind);
        }

        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                _log.LogWarning("Branding asset download returned {Status} for {Path}",
                    (int)response.StatusCode, targetFilePath);
                return new AssetDownloadResult.ServerError(response.StatusCode);
            }

            // The temp file sits in the same directory as the target, so the final move is a
            // rename within one folder.
            var tmpPath = targetFilePath + ".dl.tmp";
            long bytesWritten = 0;
            try
            {
                // Temp-file + atomic-rename so a mid-download disconnect
                // leaves no orphan.
                await using (var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
                await using (var output = new FileStream(tmpPath, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 81920, useAsync: true))
                {
                    var buffer = new byte[81920];
                    while (true)
                    {
                        int read;
                        try
                        {
                            read = await input.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                        {
                            // Lets caller cancellation reach the outer handler, which deletes the
                            // temp file and returns Cancelled.
                            throw;
                        }
                        catch (IOException ioex)
                        {
                            // An IOException on the response stream means the connection dropped
                            // mid-body, so it is reported as Transport rather than as a disk write
                            // failure.
                            _log.LogWarning(ioex, "Branding asset stream interrupted mid-read for {Path}", targetFilePath);
                            CleanupTemp(tmpPath);
                            return new AssetDownloadResult.NetworkError(NetworkErrorKind.Transport);
                        }
                        if (read == 0) break;
                        await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                        bytesWritten += read;
                    }
                    // Flushes the data to the file before the streams close and the rename runs.
                    await output.FlushAsync(cancellationToken).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                CleanupTemp(tmpPath);
                return new AssetDownloadResult.Cancelled();
            }
            catch (IOException ioex)
            {
                _log.LogWarning(ioex, "Branding asset write failed for {Path}", tmpPath);
                CleanupTemp(tmpPath);
                return new AssetDownloadResult.NetworkError(NetworkErrorKind.Transport);
            }

            // A successful status with an empty body returns Empty, so an existing target file is
            // left untouched.
            if (bytesWritten == 0)
            {
                _log.LogWarning("Branding asset download returned 0 bytes for {Path}", targetFilePath);
                CleanupTemp(tmpPath);
                return new AssetDownloadResult.Empty();
            }

            try
            {
                // overwrite: true replaces any earlier copy of the asset already at the target
                // path.
                File.Move(tmpPath, targetFilePath, overwrite: true);
            }
            catch (IOException ioex)
            {
                _log.LogWarning(ioex, "Branding asset rename failed for {Path}", targetFilePath);
                CleanupTemp(tmpPath);
                return new AssetDownloadResult.NetworkError(NetworkErrorKind.Transport);
            }
            return new AssetDownloadResult.Ok(bytesWritten);
        }
    }

    private static void CleanupTemp(string tmpPath)
    {
        // Swallows every exception, so a failed delete cannot replace the result the caller is
        // about to return.
        try { if (File.Exists(tmpPath)) File.Delete(tmpPath); }
        catch { /* best-effort cleanup */ }
    }

    private static NetworkErrorKind ClassifyTransport(HttpRequestException ex)
    {
        // Only a SocketException inner cause with one of these five codes maps to NoInternet. For
        // example, a DNS failure (HostNotFound) gives NoInternet, while ConnectionRefused falls
        // through to Transport.
        if (ex.InnerException is SocketException se)
        {
            switch (se.SocketErrorCode)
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
