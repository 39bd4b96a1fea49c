/*
 * Decides when a file has stopped growing by polling its length, returning the settled size or
 * null. WaitForStableSizeAsync first tries TryFastPathAsync. That path accepts a file whose last
 * write is at least one second old and whose length matches across two reads 100 ms apart.
 * Otherwise the gate polls every SamplingInterval until the length has held for StableWindow or
 * Timeout has elapsed. Both paths read lengths through TryReadLength and time through the injected
 * TimeProvider.
 */
using System.IO;
using Microsoft.Extensions.Logging;

namespace SysaVan.Booth.Services.FileWatcher;

public sealed class StableSizeGate
{
    // Fast-path: if the file's LastWriteTimeUtc is this far in the past AND two quick
    // back-to-back stat calls return the same length, we skip the full stable-window loop.
    private static readonly TimeSpan _fastPathQuietWindow = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan _fastPathSampleSpacing = TimeSpan.FromMilliseconds(100);

    private readonly ILogger _log;
    private readonly TimeProvider _time;

    public StableSizeGate(
        ILogger log,
        TimeProvider time,
        TimeSpan stableWindow,
        TimeSpan timeout,
        TimeSpan samplingInterval)
    {
        _log = log;
        _time = time;
        StableWindow = stableWindow;
        Timeout = timeout;
        SamplingInterval = samplingInterval;
    }

    public TimeSpan StableWindow { get; }
    public TimeSpan Timeout { get; }
    public TimeSpan SamplingInterval { get; }

    /// <summary>
    /// Returns null when the file vanishes or can't be read, or on timeout. Cancellation surfaces
    /// as OperationCanceledException rather than null.
    /// </summary>
    public async Task<long?> WaitForStableSizeAsync(string filePath, CancellationToken cancellationToken)
    {
        // Fast-path: a long-quiet file is not being actively written. If two back-to-back
        // stat calls return the same length, accept it now without the stable-window loop.
        var fastPath = await TryFastPathAsync(filePath, cancellationToken).ConfigureAwait(false);
        if (fastPath.HasValue) return fastPath;

        var start = _time.GetUtcNow();
        long? lastSeenLength = null;
        // lastChangeAt marks when the current length was first observed, not the file's real write
        // time, so the stable window counts from this gate's own sightings.
        var lastChangeAt = start;

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var length = TryReadLength(filePath);
            if (length is null) return null; // gone — caller logs and moves on

            var now = _time.GetUtcNow();
            // Example with StableWindow 2 s and SamplingInterval 500 ms: reads of 100 at 0, 0.5,
            // 1, 1.5 and 2 s return 100 at 2 s. A read of 120 at 1 s restarts the window, which
            // pushes the earliest return to 3 s.
            if (lastSeenLength is null || length.Value != lastSeenLength.Value)
            {
                lastSeenLength = length.Value;
                lastChangeAt = now;
            }
            else if (now - lastChangeAt >= StableWindow)
            {
                return length.Value;
            }

            // The timeout is checked after the stability test, so a length that settles on the
            // same sample that reaches Timeout is still returned.
            if (now - start >= Timeout)
            {
                _log.LogWarning(
                    "Stable-size gate timed out for {Path} after {Timeout}; will retry on next scan",
                    filePath, Timeout);
                return null;
            }

            try
            {
                // Waiting through the injected TimeProvider keeps the delay on the same clock as
                // GetUtcNow.
                await Task.Delay(SamplingInterval, _time, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
        }
    }

    private async Task<long?> TryFastPathAsync(
        string filePath,
        CancellationToken cancellationToken)
    {
        FileInfo fileInfo;
        try
        {
            fileInfo = new FileInfo(filePath);
            if (!fileInfo.Exists) return null;
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            return null;
        }

        DateTimeOffset lastWriteUtc;
        try
        {
            lastWriteUtc = new DateTimeOffset(fileInfo.LastWriteTimeUtc, TimeSpan.Zero);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }

        // Not long enough since last write to be confident it's stable — let the slow path
        // run the full stable-window loop.
        if (_time.GetUtcNow() - lastWriteUtc < _fastPathQuietWindow) return null;

        var firstSample = TryReadLength(filePath);
        if (firstSample is null) return null;

        try
        {
            await Task.Delay(_fastPathSampleSpacing, _time, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }

        var secondSample = TryReadLength(filePath);
        // Any growth or disappearance between the two samples sends the caller to the slow loop.
        if (secondSample is null || secondSample.Value != firstSample.Value) return null;

        return secondSample.Value;
    }

    /// <summary>
    /// A missing file or an IO or access failure all come back as null.
    /// </summary>
    private static long? TryReadLength(string filePath)
    {
        try
        {
            var info = new FileInfo(filePath);
            return info.Exists ? info.Length : (long?)null;
        }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }
}
