/*
 * Runs every camera driver call on one dedicated background thread, which asks for a
 * single-threaded apartment. Callers queue named work items from any thread. The loop runs them
 * one at a time, retries an item while the driver reports busy, and pumps the driver about every
 * 10 ms in between. Reply callbacks run on that thread, and the running call's name and start are
 * published for other threads. Dispose ends the loop, which then faults leftover items with a
 * cancellation exception and disposes the driver.
 */
using System.Collections.Concurrent;
using SysaVan.CameraWorker.Drivers;

namespace SysaVan.CameraWorker.Sdk;

internal sealed class SdkThread : IDisposable
{
    public const string PumpCallName = "pump";
    /// <summary>
    /// Counts the first attempt, so a busy item runs at most 6 times with 500 ms gaps before its
    /// last busy result is delivered as is.
    /// </summary>
    public const int MaxBusyAttempts = 6;

    public static readonly TimeSpan PumpInterval = TimeSpan.FromMilliseconds(10);
    public static readonly TimeSpan BusyRetryDelay = TimeSpan.FromMilliseconds(500);

    private static readonly TimeSpan _joinTimeout = TimeSpan.FromSeconds(5);

    private readonly ICameraDriver _driver;
    private readonly TimeProvider _time;
    private readonly WorkerLog _log;
    private readonly Thread _thread;
    private readonly ConcurrentQueue<SdkWorkItem> _queue = new();
    private readonly AutoResetEvent _wake = new(false);
    private volatile bool _stopping;
    /// <summary>
    /// Flipped from 0 to 1 by Start or Dispose with Interlocked.Exchange, so the thread starts at
    /// most once and Dispose can tell whether a loop exists to clean up.
    /// </summary>
    private int _started;
    /// <summary>
    /// Written only on the SDK thread and read from others through InFlight, hence the volatile
    /// accesses.
    /// </summary>
    private InFlightCall? _inFlight;

    public SdkThread(ICameraDriver driver, TimeProvider time, WorkerLog log)
    {
        _driver = driver;
        _time = time;
        _log = log;
        _thread = new Thread(Run)
        {
            IsBackground = true,
            Name = "Camera SDK",
        };
        _thread.TrySetApartmentState(ApartmentState.STA);
    }

    public event Action<string>? BusyBackOff;

    public int ManagedThreadId => _thread.ManagedThreadId;

    /// <summary>
    /// Null between calls; the pump itself shows up as "pump".
    /// </summary>
    public SdkCall? InFlight => Volatile.Read(ref _inFlight) is { } call
        ? new SdkCall(call.Name, _time.GetElapsedTime(call.StartedAt))
        : null;

    public void Start()
    {
        if (Interlocked.Exchange(ref _started, 1) == 0)
        {
            _thread.Start();
        }
    }

    public void Enqueue<TResult>(
        string name,
        Func<ICameraDriver, TResult> call,
        Action<TResult> completed,
        Action<Exception> faulted)
        where TResult : DriverResult
    {
        var item = new SdkWorkItem(
            name,
            driver => call(driver),
            result => completed((TResult)result),
            faulted);

        if (_stopping)
        {
            faulted(Stopped());
            return;
        }

        _queue.Enqueue(item);
        // Rechecked because Dispose may have set the flag after the first check, and the loop's
        // final drain may already be past; TryDequeue hands each item to one caller, so an item is
        // faulted at most once.
        if (_stopping)
        {
            DropQueued();
            return;
        }
        try
        {
            // The event is disposed only after stopping begins, so a lost wake-up here does no
            // harm.
            _wake.Set();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    public Task<TResult> InvokeAsync<TResult>(string name, Func<ICameraDriver, TResult> call)
        where TResult : DriverResult
    {
        // Keeps awaiting code from running inline on the SDK thread inside TrySetResult.
        var tcs = new TaskCompletionSource<TResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        Enqueue(name, call, result => tcs.TrySetResult(result), ex => tcs.TrySetException(ex));
        return tcs.Task;
    }

    public void Dispose()
    {
        if (_stopping)
        {
            return;
        }

        _stopping = true;
        // The Exchange also blocks a later Start, and with no loop to drain the queue, Dispose
        // does that cleanup itself.
        if (Interlocked.Exchange(ref _started, 1) == 0)
        {
            DropQueued();
            DisposeDriver();
            _wake.Dispose();
            return;
        }

        _wake.Set();
        // On timeout the event stays undisposed because the loop may still wait on it.
        if (!_thread.Join(_joinTimeout))
        {
            _log.Warn($"The camera SDK thread did not stop within {_joinTimeout.TotalSeconds:0} s; exiting without it");
            return;
        }
        _wake.Dispose();
    }

    private void Run()
    {
        // While an item is parked for a retry, nothing else is dequeued, so items finish in queue
        // order.
        SdkWorkItem? parked = null;
        var retryAt = DateTimeOffset.MinValue;
        var attempt = 0;

        while (!_stopping)
        {
            if (parked is null && _queue.TryDequeue(out var next))
            {
                parked = next;
                attempt = 0;
                retryAt = DateTimeOffset.MinValue;
            }

            // A fresh item has retryAt at MinValue and runs at once; a busy one at t = 0 s next
            // runs at 0.5 s, with pumping in between.
            if (parked is not null && _time.GetUtcNow() >= retryAt)
            {
                attempt++;
                if (RunOnce(parked, attempt))
                {
                    retryAt = _time.GetUtcNow() + BusyRetryDelay;
                }
                else
                {
                    parked = null;
                }
            }

            BeginCall(PumpCallName);
            try
            {
                _driver.Pump();
            }
            catch (Exception ex)
            {
                _log.Error("The camera driver's pump threw", ex);
            }
            finally
            {
                EndCall();
            }

            // With work still queued and nothing parked, the loop skips the wait; otherwise Set
            // ends the 10 ms wait early.
            if (parked is not null || _queue.IsEmpty)
            {
                _wake.WaitOne(PumpInterval);
            }
        }

        if (parked is not null)
        {
            // A parked item gets a cancellation instead of its last busy result.
            Complete(() => parked.Faulted(Stopped()), parked.Name);
        }
        DropQueued();
        DisposeDriver();
    }

    private void DropQueued()
    {
        while (_queue.TryDequeue(out var dropped))
        {
            Complete(() => dropped.Faulted(Stopped()), dropped.Name);
        }
    }

    private static OperationCanceledException Stopped() => new("The camera worker is stopping");

    private bool RunOnce(SdkWorkItem item, int attempt)
    {
        DriverResult result;
        BeginCall(item.Name);
        try
        {
            result = item.Call(_driver);
        }
        catch (Exception ex)
        {
            // Cleared before logging and replying, so InFlight never shows callback time as driver
            // time.
            EndCall();
            _log.Error($"Camera command '{item.Name}' threw", ex);
            Complete(() => item.Faulted(ex), item.Name);
            return false;
        }
        EndCall();

        // On attempt 6 the check fails, so a sixth busy result logs a warning and completes
        // normally.
        if (result.IsBusy && attempt < MaxBusyAttempts)
        {
            // Logged and raised once per item, on its first busy result only.
            if (attempt == 1)
            {
                _log.Info($"The camera is busy; '{item.Name}' tries again every {BusyRetryDelay.TotalMilliseconds:0} ms");
                RaiseBusyBackOff(item.Name);
            }
            return true;
        }

        if (result.IsBusy)
        {
            _log.Warn($"The camera stayed busy; '{item.Name}' gave up after {attempt} tries");
        }
        Complete(() => item.Completed(result), item.Name);
        return false;
    }

    private void BeginCall(string name) =>
        Volatile.Write(ref _inFlight, new InFlightCall(name, _time.GetTimestamp()));

    private void EndCall() => Volatile.Write(ref _inFlight, null);

    /// <summary>
    /// Swallows callback exceptions so a failing reply cannot end the loop.
    /// </summary>
    private void Complete(Action callback, string name)
    {
        try
        {
            callback();
        }
        catch (Exception ex)
        {
            _log.Error($"Replying to camera command '{name}' threw", ex);
        }
    }

    private void RaiseBusyBackOff(string name)
    {
        try
        {
            BusyBackOff?.Invoke(name);
        }
        catch (Exception ex)
        {
            _log.Error("A busy back-off listener threw", ex);
        }
    }

    private void DisposeDriver()
    {
        try
        {
            _driver.Dispose();
        }
        catch (Exception ex)
        {
            _log.Error("Releasing the camera driver threw", ex);
        }
    }

    private sealed record SdkWorkItem(
        string Name,
        Func<ICameraDriver, DriverResult> Call,
        Action<DriverResult> Completed,
        Action<Exception> Faulted);

    /// <summary>
    /// StartedAt is a TimeProvider timestamp, measured with GetElapsedTime.
    /// </summary>
    private sealed record InFlightCall(string Name, long StartedAt);
}

internal readonly record struct SdkCall(string Name, TimeSpan Elapsed);
