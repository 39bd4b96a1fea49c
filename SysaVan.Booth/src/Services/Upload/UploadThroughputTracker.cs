namespace SysaVan.Booth.Services.Upload;

/// <summary>
/// Singleton real implementation of <see cref="IUploadThroughputProvider"/>. Holds a rolling
/// <see cref="WindowSize"/>-wide window of (timestamp, bytes) samples; <see cref="GetCurrentMbps"/>
/// sums the samples still inside the window and returns Mbps, and <see cref="GetLastKnownMbps"/>
/// hands back the last recorded test result with its age. Per
/// <c>SYSAVAN-BOOTH-UPLOAD-VISIBILITY.md</c> §4.2
/// <para>
/// Each chunk the upload engine PUTs produces one <see cref="RecordBytes"/> call with its byte
/// length. There's no fractional-second breakdown, no overshoot fudge factor — the consumer sees
/// <c>(last, secondsSinceLast)</c> and decides the freshness rules. Keeping the tracker dumb on
/// purpose: the "Uploading" / "Idle" / "Last upload: 82.6Mbps" decision lives in the ViewModel,
/// not here
/// </para></summary>
public sealed class UploadThroughputTracker : IUploadThroughputProvider
{
    /// <summary>Default sliding window — exported for tests and documentation</summary>
    public static readonly TimeSpan DefaultWindowSize = TimeSpan.FromSeconds(5);

    /// <summary>
    /// One chunk transfer. Bytes that arrived earlier may have already expired; the trim step on the
    /// next record / read drops them from the running total
    /// </summary>
    private readonly record struct Sample(DateTimeOffset At, long Bytes);

    private readonly TimeProvider _time;
    private readonly TimeSpan _windowSize;
    private readonly object _lock = new();
    private readonly Queue<Sample> _samples = new();
    /// <summary>
    /// Kept in step with the queue, so a read subtracts only the expired samples rather than
    /// summing the whole window.
    /// </summary>
    private long _bytesInWindow;

    private double? _lastMbps;
    private DateTimeOffset? _lastMbpsAtUtc;

    // Pending "you've just finished a test, that result is now in LastMbps" flag. Set by
    // RecordTestResult on every test wrap; the UI reads and clears it once via
    // TryConsumePendingTestResult to flip its "Last upload: 82.6 Mbps" banner
    private double? _pendingTestMbps;

    /// <summary>Default ctor — DI default constructor. Sample window defaults to 5 s</summary>
    public UploadThroughputTracker(TimeProvider time)
        : this(time, DefaultWindowSize)
    {
    }

    /// <summary>
    /// Test ctor. The window size threshold test injects a shorter window so the eviction arithmetic
    /// — "10 MB into a 500 ms window should read 0" — is testable in milliseconds of wall-clock
    /// (the test advances the injected fake time provider past the window)
    /// </summary>
    internal UploadThroughputTracker(TimeProvider time, TimeSpan windowSize)
    {
        _time = time;
        // A zero or negative window falls back to the 5 s default, which keeps the division in
        // GetCurrentMbps off zero.
        _windowSize = windowSize is { } w && w > TimeSpan.Zero ? w : DefaultWindowSize;
    }

    /// <inheritdoc />
    public TimeSpan WindowSize => _windowSize;

    /// <inheritdoc />
    public void RecordBytes(long bytes)
    {
        // Zero and negative lengths are dropped here, so only positive amounts ever enter the
        // running total.
        if (bytes <= 0)
            return;

        // The clock is read before taking the lock. Two racing callers can therefore enqueue out
        // of time order, and TrimExpired only looks at the head, so an older sample behind a newer
        // one lingers until the head expires.
        DateTimeOffset now = _time.GetUtcNow();
        lock (_lock)
        {
            // Trimming before enqueueing keeps the queue bounded even if nobody reads.
            TrimExpired(now);
            _samples.Enqueue(new Sample(now, bytes));
            _bytesInWindow += bytes;
        }
    }

    /// <inheritdoc />
    public (double Mbps, TimeSpan Age)? GetLastKnownMbps()
    {
        lock (_lock)
        {
            if (_lastMbps is null || _lastMbpsAtUtc is null)
                return null;

            TimeSpan age = _time.GetUtcNow() - _lastMbpsAtUtc.Value;
            // If the clock moves backwards past the recorded time, the age reads zero rather than
            // negative.
            if (age < TimeSpan.Zero)
                age = TimeSpan.Zero;

            return (_lastMbps.Value, age);
        }
    }

    /// <inheritdoc />
    public double? TryConsumePendingTestResult()
    {
        // Single-writer (test wrap) / single-reader (UI per-tick check) on a 2-second cadence, so
        // lock contention is effectively zero. The atomic get-and-clear here is what lets the UI
        // flip the "Last upload: 82.6 Mbps" banner exactly once per test staging; without it a
        // tick landing between RecordTestResult and ClearTestResult would consume the value
        // twice, the second time after the operator had already seen the banner
        lock (_lock)
        {
            double? pending = _pendingTestMbps;
            _pendingTestMbps = null;
            return pending;
        }
    }

    /// <inheritdoc />
    public void RecordTestResult(double mbps)
    {
        // NaN, infinities, zero and negatives are rejected, so the last-known and pending slots
        // only ever hold a positive finite rate.
        if (double.IsNaN(mbps) || double.IsInfinity(mbps) || mbps <= 0)
            return;

        DateTimeOffset now = _time.GetUtcNow();
        lock (_lock)
        {
            // Both slots updated in the same critical section so a parallel GetLastKnownMbps
            // can never observe a half-written pair (the _lastMbps value pointed at by the
            // current test's derivation, with a stale timestamp)
            _lastMbps = mbps;
            _lastMbpsAtUtc = now;
            // Set alongside the last-known pair, so every accepted result is offered exactly once
            // to TryConsumePendingTestResult.
            _pendingTestMbps = mbps;
        }
    }

    /// <inheritdoc />
    public void ClearTestResult()
    {
        lock (_lock)
        {
            // Wipes both the recorded test value (_lastMbps / _lastMbpsAtUtc) and any pending
            // flag for the UI to consume. Subsequent GetLastKnownMbps returns null; subsequent
            // TryConsumePendingTestResult returns null. RecordBytes is unaffected (the window
            // still tracks raw bytes)
            _lastMbps = null;
            _lastMbpsAtUtc = null;
            _pendingTestMbps = null;
        }
    }

    /// <inheritdoc />
    public double GetCurrentMbps()
    {
        DateTimeOffset now = _time.GetUtcNow();
        long bytes;
        lock (_lock)
        {
            TrimExpired(now);
            bytes = _bytesInWindow;
        }

        // An empty window reads 0 without dividing.
        if (bytes <= 0)
            return 0;

        // bits/sec ÷ 1e6 = Mbps. Number of bytes in the window equals byte rate × window seconds
        // under a steady rate, so (bytes × 8) / windowSeconds / 1e6 approximates Mbps over the
        // window's recent past (NOT an exact average over the window — partial-window fill at the
        // start of a burst under-reports by up to 1/N, explicitly accepted in
        // SYSAVAN-BOOTH-UPLOAD-VISIBILITY.md §9.2)
        double windowSeconds = _windowSize.TotalSeconds;
        // For example, with a 5 s window holding 6,250,000 bytes: 6,250,000 × 8 = 50,000,000 bits,
        // ÷ 5 = 10,000,000 bit/s, which is 10 Mbps.
        return (bytes * 8.0) / windowSeconds / 1_000_000.0;
    }

    /// <summary>
    /// Drops samples older than (now - window) from the head of the queue and subtracts their bytes
    /// from the running total. Called under <see cref="_lock"/> on every read and every write so
    /// the queue's working set stays bounded by "samples in the current window" regardless of how
    /// many chunk-PUT callbacks land between reads (most are a no-op; only the record()
    /// chunk-arrival path actually enqueues)
    /// </summary>
    private void TrimExpired(DateTimeOffset now)
    {
        DateTimeOffset cutoff = now - _windowSize;
        // The comparison is strict, so a sample exactly at the cutoff still counts. With a 5 s
        // window, a sample at t=0 is still counted at t=5 and dropped just after.
        while (_samples.TryPeek(out Sample head) && head.At < cutoff)
        {
            _samples.Dequeue();
            _bytesInWindow -= head.Bytes;
        }

        // Defensive clamp — if a sample size was somehow recorded as negative (caller bug;
        // RecordBytes filters bytes <= 0), the running total could underflow and GetCurrentMbps
        // could read negative. Clamp at zero so the worst case is "0 Mbps until recovery"
        if (_bytesInWindow < 0)
            _bytesInWindow = 0;
    }
}
