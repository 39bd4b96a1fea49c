using System.Collections.Concurrent;
using Sentry;

namespace SysaVan.Booth.Services.Logging;

/// <summary>
/// Per-fingerprint windowed cap on outbound Sentry events. Booth machines run
/// unattended for long periods; without a cap, one recurring fault ships many
/// identical events and buries genuine new issues.
///
/// Allowed events flow through unchanged; events over the cap are dropped outright.
/// Thread-safe: Serilog may emit from any thread. The fingerprint is logger
/// name + exception type + message template.
/// </summary>
internal sealed class SentryEventThrottle
{
    public const int DefaultMaxPerWindow = 5;

    public static readonly TimeSpan DefaultWindow = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Pruning runs only while the bucket count is above this, so a few fingerprints never pay for
    /// the scan.
    /// </summary>
    private const int PruneThreshold = 512;

    private readonly TimeProvider _time;
    private readonly int _maxPerWindow;
    private readonly TimeSpan _window;

    private readonly ConcurrentDictionary<string, Bucket> _buckets =
        new(StringComparer.Ordinal);

    public SentryEventThrottle(
        TimeProvider time,
        int maxPerWindow = DefaultMaxPerWindow,
        TimeSpan? window = null)
    {
        ArgumentNullException.ThrowIfNull(time);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxPerWindow, 1);
        _time = time;
        _maxPerWindow = maxPerWindow;
        _window = window ?? DefaultWindow;
    }

    /// <summary>
    /// True when the event should be sent. Fatal (<see cref="SentryLevel.Fatal"/>)
    /// events are exempt — a crash must never be rate-limited away. False means the
    /// event should be dropped.
    /// </summary>
    public bool Allow(SentryEvent sentryEvent)
    {
        ArgumentNullException.ThrowIfNull(sentryEvent);
        if (sentryEvent.Level == SentryLevel.Fatal)
        {
            return true;
        }

        var now = _time.GetUtcNow();
        // Concurrent first calls may each build a Bucket, but GetOrAdd keeps one, and every caller
        // locks that shared instance.
        var bucket = _buckets.GetOrAdd(Fingerprint(sentryEvent), _ => new Bucket(now));
        bool allowed;
        lock (bucket)
        {
            // Fixed window that restarts on the first event after expiry: with 5 per 10 minutes,
            // events 6 and up inside the window are dropped, and an event 10 minutes after the
            // start opens a fresh count.
            if (now - bucket.WindowStart >= _window)
            {
                bucket.WindowStart = now;
                bucket.Count = 0;
            }

            bucket.Count++;
            // Count keeps growing past the cap while dropping; it resets only when the window
            // restarts.
            allowed = bucket.Count <= _maxPerWindow;
        }

        if (_buckets.Count > PruneThreshold)
        {
            Prune(now);
        }

        return allowed;
    }

    /// <summary>
    /// Logger name + exception type + message (the log template when one exists,
    /// otherwise the formatted message).
    /// </summary>
    internal static string Fingerprint(SentryEvent sentryEvent)
    {
        // The first exception type from Sentry's model is preferred, with the thrown exception's
        // type as the fallback; absent parts become empty strings.
        var sentryExceptionType = sentryEvent.SentryExceptions?.FirstOrDefault()?.Type
            ?? sentryEvent.Exception?.GetType().FullName
            ?? string.Empty;
        // The template is preferred, so messages that differ only in their values share one
        // bucket.
        var messageText = sentryEvent.Message?.Message
            ?? sentryEvent.Message?.Formatted
            ?? string.Empty;

        return string.Join('|', sentryEvent.Logger ?? string.Empty, sentryExceptionType, messageText);
    }

    private void Prune(DateTimeOffset now)
    {
        foreach (var entry in _buckets)
        {
            bool expired;
            lock (entry.Value)
            {
                // A bucket removed here while another thread holds a reference is simply recreated
                // on that fingerprint's next event, which gives a fresh count.
                expired = now - entry.Value.WindowStart >= _window;
            }

            if (expired)
            {
                _buckets.TryRemove(entry.Key, out _);
            }
        }
    }

    private sealed class Bucket(DateTimeOffset windowStart)
    {
        public DateTimeOffset WindowStart { get; set; } = windowStart;

        public int Count { get; set; }
    }
}
