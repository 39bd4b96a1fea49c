using Microsoft.Extensions.Logging;
using SysaVan.Booth.Services.Storage;

namespace SysaVan.Booth.Services.Upload;

/// <summary>
/// The singleton implementation of <see cref="IUploadQueueObserver"/>. Coalesces publishes through a
/// trailing-edge timer so a multi-event step (archive completes, ten share rows fan out, each
/// share row's success ticks the queue) collapses to one store-and-forward event
/// <para>
/// **Debounce window:** trailing-edge 250 ms. A publish that changes the snapshot schedules one
/// flush at the end of the window; further publishes inside the window ride that flush, which fires
/// with the most recent snapshot
/// </para></summary>
public sealed class UploadQueueObserver : IUploadQueueObserver, IDisposable
{
    /// <summary>
    /// Trailing-edge debounce window. Exported so the test class asserts against the same constant
    /// the implementation uses
    /// </summary>
    public static readonly TimeSpan DebounceWindow = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Guards every mutable field below. Handlers run only after it is released.
    /// </summary>
    private readonly object _lock = new();
    private readonly TimeProvider _time;
    private readonly ILogger<UploadQueueObserver> _log;
    private readonly TimeSpan _debounce;

    private QueueDepthSnapshot _current = QueueDepthSnapshot.Empty;
    private QueueDepthSnapshot _lastPublished = QueueDepthSnapshot.Empty;
    /// <summary>
    /// Created on the first publish that needs a flush, then reused. It is one-shot, so it stays
    /// dormant between windows until Change re-arms it.
    /// </summary>
    private ITimer? _flushTimer;
    /// <summary>
    /// True from scheduling until the callback clears it. While true, a Publish only overwrites
    /// _current.
    /// </summary>
    private bool _flushScheduled;
    private bool _disposed;

    /// <summary>
    /// Production constructor. Uses the standard <see cref="DebounceWindow"/>; tests inject a shorter
    /// window via <see cref="UploadQueueObserver(ILogger{UploadQueueObserver}, TimeProvider, TimeSpan)"/>
    /// </summary>
    public UploadQueueObserver(ILogger<UploadQueueObserver> log, TimeProvider time)
        : this(log, time, DebounceWindow)
    {
    }

    /// <summary>
    /// Test constructor. The tests use this overload to drive the debounce timer with a hand-advanced
    /// TimeProvider rather than wait for the real 250 ms window
    /// </summary>
    internal UploadQueueObserver(ILogger<UploadQueueObserver> log, TimeProvider time, TimeSpan debounce)
    {
        _log = log;
        _time = time;
        _debounce = debounce;
    }

    /// <inheritdoc />
    public QueueDepthSnapshot Current
    {
        get { lock (_lock) return _current; }
    }

    /// <inheritdoc />
    public event EventHandler<QueueDepthSnapshot>? Changed;

    /// <inheritdoc />
    public void Publish(QueueDepthSnapshot snapshot)
    {
        lock (_lock)
        {
            if (_disposed)
                return;

            // Stored even when it is about to be deduped, so Current always shows the latest
            // publish. For example, A then B then A inside one window leaves _current equal to
            // _lastPublished (A), and the flush fires nothing.
            _current = snapshot;

            // No change versus what we last fired with: nothing to schedule. The publisher might
            // call Publish on every step-complete event even when the count is identical (e.g.,
            // status churn between Scanning→Encrypting that doesn't change the optimistic count for
            // the view). Dedup-on-equal-to-last-published keeps the event volume bounded. We check
            // _lastPublished rather than _current because in a busy debounce window _current moves
            // on every Publish but the eventual flush should see the latest snapshot, not the one
            // that scheduled the flush
            if (snapshot == _lastPublished)
                return;

            // If the debounce timer is already pending, the in-flight snapshot will be the one
            // that flushes (we overwrite _current above). Don't reschedule. This is the
            // coalescing behaviour: one Save while one timer is running is one publish AFTER the
            // timer fires, with the most recent snapshot
            if (_flushScheduled)
                return;

            _flushScheduled = true;

            // The due time given here is immediately restated by the Change below. Later windows
            // rely on Change alone to arm the timer.
            _flushTimer ??= _time.CreateTimer(
                _ => Flush(),
                state: null,
                dueTime: _debounce,
                period: Timeout.InfiniteTimeSpan);

            // Change the existing timer's due time rather than dispose-and-create. ITimer.Change
            // is the idiomatic API for this shape and avoids GC pressure on the hot path
            _flushTimer.Change(_debounce, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// Timer callback. Takes the latest snapshot and the subscriber list under the lock, then
    /// invokes each subscriber outside it, so a slow subscriber never holds up a Publish
    /// </summary>
    private void Flush()
    {
        QueueDepthSnapshot snapshotToFire;
        EventHandler<QueueDepthSnapshot>? handlersToFire;

        lock (_lock)
        {
            // Cleared before the checks below, so a Publish arriving from here on opens a fresh
            // window instead of riding this one.
            _flushScheduled = false;

            if (_disposed)
                return;

            // Compare current to last-published one more time inside the lock. A Publish that
            // arrived between the timer's "stops being scheduled" decision and this callback
            // could move _current past _lastPublished (e.g., a fast pair of row inserts both
            // landed inside the window). The dedup at the consumer is "did the value change";
            // firing AGAIN with the same snapshot would be a no-op visually but still wakes every
            // .Select(VM => VM.UploadStats)
            if (_current == _lastPublished)
                return;

            snapshotToFire = _current;
            _lastPublished = _current;
            // The subscriber list is copied under the lock. A handler added after this point first
            // sees the next flush.
            handlersToFire = Changed;
        }

        if (handlersToFire is null)
            return;

        // Each handler is invoked on its own so that one throwing does not skip those after it.
        Delegate[] invocations = handlersToFire.GetInvocationList();
        for (int i = 0; i < invocations.Length; i++)
        {
            try
            {
                ((EventHandler<QueueDepthSnapshot>)invocations[i])(this, snapshotToFire);
            }
            catch (Exception ex)
            {
                // A subscriber that throws is logged and the remaining subscribers still run
                _log.LogError(ex, "QueueDepthObserver subscriber {Index} threw", i);
            }
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        lock (_lock)
        {
            _disposed = true;
            // A callback already queued still runs. It sees _disposed and returns without firing.
            _flushTimer?.Dispose();
            _flushTimer = null;
        }
    }
}
