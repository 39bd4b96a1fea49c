namespace SysaVan.Booth;

/// <summary>
/// Decides what the top of the UI thread does with a stray exception: swallow
/// it and keep running, or let it through. Swallowing stops once exceptions come
/// in a storm, and the operator is told at most once per notify interval so a
/// repeating exception doesn't wall the booth in modals.
/// </summary>
internal sealed class UiExceptionGuard
{
    internal const int StormLimit = 5;
    internal static TimeSpan StormWindow => TimeSpan.FromSeconds(10);
    internal static TimeSpan NotifyInterval => TimeSpan.FromSeconds(60);

    private readonly TimeProvider _time;
    private readonly Queue<DateTimeOffset> _recent = new();
    private DateTimeOffset? _lastNotified;

    public UiExceptionGuard(TimeProvider time) => _time = time;

    public void MarkStartupComplete() => _startupComplete = true;

    /// <summary>
    /// Startup has its own failure handling, so exceptions before this is set
    /// are never swallowed here.
    /// </summary>
    private volatile bool _startupComplete;

    /// <returns>Whether to swallow the exception and keep running.</returns>
    public bool ShouldHandle(Exception ex, out bool notify)
    {
        notify = false;

        // Still starting up: leave the exception to the startup failure path.
        if (!_startupComplete)
        {
            // The startup path handles it instead, and nothing is counted toward the storm.
            return false;
        }

        // The process is no longer coherent. Swallowing these only buys a
        // longer, more confusing failure later.
        if (ex is OutOfMemoryException or InsufficientExecutionStackException)
        {
            return false;
        }
        var now = _time.GetUtcNow();
        // Drop timestamps that are 10 s old or more, so the queue holds only the current window.
        while (_recent.Count > 0 && now - _recent.Peek() >= StormWindow)
        {
            _recent.Dequeue();
        }

        // With 5 already in the window, the sixth within 10 s is let through and is not recorded,
        // so the queue never grows past 5.
        if (_recent.Count >= StormLimit)
        {
            // Too many in the storm window: stop swallowing.
            return false;
        }

        // Only swallowed exceptions count toward the storm.
        _recent.Enqueue(now);

        // The first swallowed exception always notifies; later ones only after 60 s, e.g. at 0 s
        // yes, at 30 s no, at 61 s yes.
        if (_lastNotified is null || now - _lastNotified.Value >= NotifyInterval)
        {
            _lastNotified = now;
            notify = true;
        }

        return true;
    }
}
