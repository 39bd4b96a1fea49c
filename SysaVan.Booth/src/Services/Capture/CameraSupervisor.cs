using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SysaVan.CameraWorker.Ipc;

namespace SysaVan.Booth.Services.Capture;

/// <summary>The booth's handle on the camera worker process.</summary>
/// <remarks>
/// <para>The worker is launched only when <see cref="StartCamera"/> asks for it, pinged every two
/// seconds, and relaunched when it dies, up to <see cref="CrashLoopCrashes"/> times inside
/// <see cref="CrashWindow"/>. A connect is sent again after each relaunch, and live view is restarted
/// when it is wanted.</para>
/// <para>Captures, bursts, clips and property requests are sent as commands and answered by the
/// worker's events; <see cref="Status"/> follows what the worker reports.</para>
/// </remarks>
internal sealed class CameraSupervisor : IHostedService, IAsyncDisposable
{
  /// <summary>How many failures inside <see cref="CrashWindow"/> stop the relaunching.</summary>
  public const int CrashLoopCrashes = 3;

  /// <summary>How often the worker is pinged.</summary>
  public static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(2);

  /// <summary>How long the worker may stay silent before it is judged dead; also how long the hello
  /// waits for its answer.</summary>
  public static readonly TimeSpan PongTimeout = TimeSpan.FromSeconds(15);

  /// <summary>How long one camera call may run before the worker is judged wedged and replaced.</summary>
  public static readonly TimeSpan SdkCallTimeout = TimeSpan.FromSeconds(30);

  /// <summary>How long a call must be seen running before its first log line.</summary>
  public static readonly TimeSpan SlowCallLogAfter = TimeSpan.FromSeconds(10);

  /// <summary>How long to wait before trying a camera another process is holding.</summary>
  public static readonly TimeSpan CameraInUseRetry = TimeSpan.FromSeconds(10);

  /// <summary>The crash-loop window.</summary>
  public static readonly TimeSpan CrashWindow = TimeSpan.FromSeconds(120);

  /// <summary>How long the worker is given to exit once its pipe has closed, before it is killed.</summary>
  public static readonly TimeSpan ExitWait = TimeSpan.FromSeconds(1);

  /// <summary>How long to wait for a capture to come back.</summary>
  public static readonly TimeSpan CaptureTimeout = TimeSpan.FromSeconds(30);

  /// <summary>How long a burst waits beyond its own length for an answer.</summary>
  public static readonly TimeSpan BurstTimeoutMargin = TimeSpan.FromSeconds(10);

  /// <summary>How long a properties, zoom or movie-mode request waits for its answer.</summary>
  public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);

  /// <summary>How long readying the body for a recording may take.</summary>
  public static readonly TimeSpan PrepareTimeout = TimeSpan.FromSeconds(20);

  /// <summary>How long a clip waits beyond its own length for an answer.</summary>
  public static readonly TimeSpan RecordTimeoutMargin = TimeSpan.FromSeconds(70);

  private readonly CameraControlSignal _signal;
  private readonly ICameraWorkerLauncher _launcher;
  private readonly TimeProvider _time;
  private readonly ILogger<CameraSupervisor> _log;

  /// <summary>The last run that was stopped — the next one waits for it before launching.</summary>
  private Task _stopping = Task.CompletedTask;

  /// <summary>The run in progress, if any. Guarded by <see cref="_gate"/>.</summary>
  private Run? _run;

  /// <summary>Whether live view is meant to be streaming. Guarded by <see cref="_gate"/>.</summary>
  private bool _liveViewWanted;

  /// <summary>Makes command identifiers unique across runs.</summary>
  private int _nextRequestId;
  private readonly object _gate = new();
  private CameraStatus _status = CameraStatus.Idle;

  public CameraSupervisor(
    CameraControlSignal signal,
    ICameraWorkerLauncher launcher,
    TimeProvider time,
    ILogger<CameraSupervisor> log)
  {
    _signal = signal;
    _launcher = launcher;
    _time = time;
    _log = log;
  }

  /// <summary>The camera's current state.</summary>
  public CameraStatus Status
  {
    get { lock (_gate) { return _status; } }
  }

  /// <summary>Raised when <see cref="Status"/> changes.</summary>
  public event EventHandler? StatusChanged;

  /// <summary>Raised when the worker reports a shutter actuation, off-thread; listeners must marshal
  /// themselves.</summary>
  public event EventHandler<CameraShutter>? ShutterFires;

  /// <inheritdoc />
  public Task StartAsync(CancellationToken cancellationToken)
  {
    _signal.Attach(this);
    _log.LogInformation("Camera supervisor waiting; the camera worker starts only for a capture event");
    return Task.CompletedTask;
  }

  /// <inheritdoc />
  public async Task StopAsync(CancellationToken cancellationToken)
  {
    _signal.Detach(this);

    await StopCameraAsync(cancellationToken).ConfigureAwait(false);
  }

  /// <inheritdoc />
  public async ValueTask DisposeAsync()
  {
    _signal.Detach(this);

    using CancellationTokenSource stop = new();
    // The token is cancelled before the stop is awaited, so disposing waits for nothing: whatever
    // worker is left is killed at once.
    await stop.CancelAsync().ConfigureAwait(false);
    await StopCameraAsync(stop.Token).ConfigureAwait(false);
  }

  /// <summary>Launches one worker. A no-op while a run is still in progress.</summary>
  /// <remarks>The launch itself is only ever awaited by the run's own task.</remarks>
  internal void StartCamera()
  {
    CameraStatus announce = new(CameraState.Starting);
    CameraStatus before;

    lock (_gate)
    {
      // A run that has already ended through CrashLoop or VersionMismatch counts as finished, so
      // starting the camera again replaces it and resets the crash count.
      if (_run is { Task.IsCompleted: false })
        return;

      // The finished run's token source is disposed here, and only here, because StopCameraAsync
      // never cleared _run for it.
      _run?.Cts.Dispose();
      var run = new Run();
      _run = run;
      before = _status;
      _status = announce;

      // The new run waits for the run that was stopped last, so two workers never hold the camera
      // at the same time.
      Task previous = _stopping;
      run.Task = Task.Run(() => RunAsync(run, previous), CancellationToken.None);
    }

    Announce(before, announce);
  }

  /// <summary>Ends the worker and drops what it reported.</summary>
  /// <remarks>Returns once the worker is gone; a worker that will not go is killed at
  /// <paramref name="cancellationToken"/>'s deadline.</remarks>
  internal async Task StopCameraAsync(CancellationToken cancellationToken)
  {
    Run? run;
    CameraStatus before;

    lock (_gate)
    {
      // _run is cleared under the lock before anything is cancelled. From this point Update
      // ignores the old run, so its dying worker cannot restate the camera.
      run = _run;
      _run = null;
      _liveViewWanted = false;
      before = _status;
      _status = CameraStatus.Idle;

      if (run is not null)
        _stopping = run.Task;
    }

    if (before != CameraStatus.Idle)
      Announce(before, CameraStatus.Idle);

    if (run is null)
      return;

    // Cancelling makes the stop token registration in RunWorkerAsync end the worker as Stopped,
    // which closes its pipe gracefully.
    await run.Cts.CancelAsync().ConfigureAwait(false);

    try
    {
      await run.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
    }
    catch (OperationCanceledException)
    {
      _log.LogWarning("Camera worker still stopping at the deadline; killing it");

      // Connection is read without the lock, so it may already be null if the worker is between
      // launches. In that case nothing is killed.
      run.Connection?.Kill();

      return;
    }

    // The token source is left undisposed on the deadline path, because the run task may still be
    // using it.
    run.Cts.Dispose();
  }

  /// <summary>Asks for live view — forwarded at once when a camera is attached, replayed after the next
  /// connect otherwise. Asking again is harmless.</summary>
  internal void StartLiveView()
  {
    Worker? worker;
    string? id = null;

    lock (_gate)
    {
      _liveViewWanted = true;
      worker = _run?.Worker;

      if (worker is { CameraConnected: true, LiveViewId: null })
      {
        id = NextId();
        worker.LiveViewId = id;
      }
    }

    if (worker is not null && id is not null)
      SendAsync(worker, new StartLiveViewCommand { Id = id });
  }

  /// <summary>Stops live view and drops the publisher's source — asking again starts a new stream.</summary>
  internal void StopLiveView()
  {
    Run? run;
    Worker? worker;
    bool wasStreaming = false;

    lock (_gate)
    {
      _liveViewWanted = false;
      run = _run;
      worker = run?.Worker;

      if (worker is { LiveViewId: not null })
      {
        worker.LiveViewId = null;
        wasStreaming = true;
      }
    }

    if (run is not null)
      Update(run, status => status with { LiveView = null });

    if (worker is not null && wasStreaming)
      SendAsync(worker, new StopLiveViewCommand { Id = NextId() });
  }

  /// <summary>Asks for a focus pass. Fire and forget.</summary>
  internal void Focus()
  {
    Worker? worker = ConnectedWorker();

    if (worker is not null)
      SendAsync(worker, new FocusCommand { Id = NextId() });
  }

  /// <summary>Captures one photograph; the answer arrives with the frame staged at
  /// <see cref="CameraCaptureResult.StagingPath"/>.</summary>
  /// <exception cref="OperationCanceledException"><paramref name="cancellationToken"/> was cancelled.</exception>
  internal async Task<CameraCaptureResult> CaptureAsync(
    string sessionId,
    int shotIndex,
    int preTriggerMs,
    CancellationToken cancellationToken)
  {
    cancellationToken.ThrowIfCancellationRequested();

    Worker? worker = ConnectedWorker();

    if (worker is null)
      return CameraCaptureResult.Failed("notReady", retryable: true);

    CaptureCommand command = new()
    {
      SessionId = sessionId,
      ShotIndex = shotIndex,
      PreTriggerMs = preTriggerMs,
    };

    Reply reply = await RequestAsync(worker, command, CaptureTimeout, cancellationToken)
      .ConfigureAwait(false);

    if (reply.Failure == Cancelled)
      throw new OperationCanceledException(cancellationToken);

    return reply.Event switch
    {
      CaptureCompleteEvent complete => CameraCaptureResult.Captured(complete.StagingPath, complete.ShutterAt),
      CaptureFailedEvent failed => CameraCaptureResult.Failed(failed.Code, failed.Retryable),
      ErrorEvent error => CameraCaptureResult.Failed(error.Code),
      _ => CameraCaptureResult.Failed(reply.Failure ?? "workerLost", retryable: true),
    };
  }

  /// <summary>How long a burst waits for its answer: its own length, then the download on top.</summary>
  public static TimeSpan BurstTimeout(int durationMs) =>
    TimeSpan.FromMilliseconds(durationMs) + BurstTimeoutMargin;

  /// <summary>Captures one burst of <paramref name="durationMs"/>. Out-of-range durations are refused
  /// here, so they never reach the worker.</summary>
  /// <exception cref="OperationCanceledException"><paramref name="cancellationToken"/> was cancelled.</exception>
  internal async Task<CameraBurstResult> BurstAsync(
    string sessionId,
    int durationMs,
    CancellationToken cancellationToken)
  {
    cancellationToken.ThrowIfCancellationRequested();

    if (!CameraIpc.IsValidBurstDuration(durationMs))
      return CameraBurstResult.Failed("invalidCommand");

    Worker? worker = ConnectedWorker();

    if (worker is null)
      return CameraBurstResult.Failed("notReady", retryable: true);

    BurstCommand command = new() { SessionId = sessionId, DurationMs = durationMs };

    Reply reply = await RequestAsync(worker, command, BurstTimeout(durationMs), cancellationToken)
      .ConfigureAwait(false);

    if (reply.Failure == Cancelled)
      throw new OperationCanceledException(cancellationToken);

    return reply.Event switch
    {
      BurstCompleteEvent complete => CameraBurstResult.Recorded(
        complete.Frames, complete.Fps, complete.Width, complete.Height),
      CaptureFailedEvent failed => CameraBurstResult.Failed(failed.Code, failed.Retryable),
      ErrorEvent error => CameraBurstResult.Failed(error.Code),
      _ => CameraBurstResult.Failed(reply.Failure ?? "workerLost", retryable: true),
    };
  }

  /// <summary>Asks the worker for the camera's properties.</summary>
  /// <exception cref="InvalidOperationException">No camera is attached, or the worker is gone.</exception>
  internal async Task<IReadOnlyList<CameraProperty>> GetPropertiesAsync(CancellationToken cancellationToken)
  {
    PropertiesEvent answer = await CommandAsync<PropertiesEvent>(new GetPropertiesCommand(), cancellationToken)
      .ConfigureAwait(false);

    return answer.Properties;
  }

  /// <summary>Changes one property on the body and returns the refreshed properties.</summary>
  /// <exception cref="InvalidOperationException">No camera is attached, the change is refused, or
  /// the worker is gone.</exception>
  internal async Task<IReadOnlyList<CameraProperty>> SetPropertyAsync(
    string name,
    string value,
    CancellationToken cancellationToken)
  {
    PropertiesEvent answer = await CommandAsync<PropertiesEvent>(
        new SetPropertyCommand { Name = name, Value = value }, cancellationToken)
      .ConfigureAwait(false);

    return answer.Properties;
  }

  /// <summary>Asks the body for its live-view capabilities: the zoom steps, the autofocus mode, and
  /// whether focus is manual.</summary>
  /// <exception cref="InvalidOperationException">No camera is attached, the body does not answer, or the
  /// worker is gone.</exception>
  internal async Task<CameraEvfCaps> GetEvfCapsAsync(CancellationToken cancellationToken)
  {
    EvfCapsEvent answer = await CommandAsync<EvfCapsEvent>(new GetEvfCapsCommand(), cancellationToken)
      .ConfigureAwait(false);

    // A body that does not report manual focus is treated as not manual.
    return new CameraEvfCaps(answer.ZoomSteps, answer.AfMode, answer.ManualFocus ?? false);
  }

  /// <summary>Sets the live-view magnification.</summary>
  /// <exception cref="InvalidOperationException">No camera is attached, the body does not answer, or the
  /// worker is gone.</exception>
  internal Task<CameraEvfState> SetEvfZoomAsync(int zoom, CancellationToken cancellationToken) =>
    EvfStateAsync(new SetEvfZoomCommand { Zoom = zoom }, cancellationToken);

  /// <summary>Aims the live-view magnification at a point.</summary>
  /// <exception cref="InvalidOperationException">No camera is attached, the body does not answer, or the
  /// worker is gone.</exception>
  internal Task<CameraEvfState> SetEvfZoomPositionAsync(int x, int y, CancellationToken cancellationToken) =>
    EvfStateAsync(new SetEvfZoomPositionCommand { X = x, Y = y }, cancellationToken);

  /// <summary>Reads the camera's live-view magnification state.</summary>
  /// <exception cref="InvalidOperationException">No camera is attached, the body does not answer, or
  /// the worker is gone.</exception>
  internal Task<CameraEvfState> GetEvfStateAsync(CancellationToken cancellationToken) =>
    EvfStateAsync(new GetEvfStateCommand(), cancellationToken);

  private async Task<CameraEvfState> EvfStateAsync(IpcCommand command, CancellationToken cancellationToken)
  {
    EvfStateEvent answer = await CommandAsync<EvfStateEvent>(command, cancellationToken).ConfigureAwait(false);

    return CameraEvfState.From(answer);
  }

  /// <summary>Sends a request that has one successful answer and returns it, or throws when the camera
  /// is away or has nothing to say.</summary>
  private async Task<TReply> CommandAsync<TReply>(IpcCommand command, CancellationToken cancellationToken)
    where TReply : IpcEvent
  {
    cancellationToken.ThrowIfCancellationRequested();

    Worker? worker = ConnectedWorker();

    if (worker is null)
      throw new InvalidOperationException(
        $"The camera worker has no camera to answer a '{command.Type}' right now");

    Reply reply = await RequestAsync(worker, command, RequestTimeout, cancellationToken).ConfigureAwait(false);

    if (reply.Failure == Cancelled)
      throw new OperationCanceledException(cancellationToken);

    if (reply.Event is TReply wanted)
      return wanted;

    // An error event gives its own code. Otherwise the failure reason is used, and workerLost
    // covers the case where neither is present.
    string code = reply.Event is ErrorEvent error ? error.Code : reply.Failure ?? "workerLost";

    throw new InvalidOperationException($"The '{command.Type}' request failed: {code}");
  }

  // The worker's life.
  // -----------------------------------------------------------------------

  /// <summary>One run: launches the worker, and relaunches it until it is stopped or keeps failing.</summary>
  private async Task RunAsync(Run run, Task previous)
  {
    CancellationToken stop = run.Cts.Token;
    Queue<DateTimeOffset> crashes = new();

    try
    {
      // The previous run must be gone before another worker is launched.
      await previous.WaitAsync(stop).ConfigureAwait(false);

      while (!stop.IsCancellationRequested)
      {
        WorkerEnd end = await RunWorkerAsync(run, stop).ConfigureAwait(false);

        if (end == WorkerEnd.Stopped)
          return;

        if (end == WorkerEnd.VersionMismatch)
        {
          // Relaunching the same worker would only meet the same mismatch.
          Update(run, _ => new CameraStatus(CameraState.VersionMismatch));
          return;
        }

        // A launch failure counts as a crash too, so a worker that never starts still ends in the
        // crash loop rather than relaunching forever.
        DateTimeOffset now = _time.GetUtcNow();
        crashes.Enqueue(now);
        // The entry just enqueued is never older than the window, so the queue is never emptied
        // here and Peek cannot throw. Example: crashes at 0 s, 100 s and 130 s leave all three
        // inside 120 s at 130 s and stop the relaunching; a fourth at 250 s would leave only 130 s
        // and 250 s.
        while (now - crashes.Peek() > CrashWindow)
          crashes.Dequeue();

        if (crashes.Count >= CrashLoopCrashes)
        {
          _log.LogError(
            "The camera worker failed {Count} times within {Seconds} s (last: {Reason}); "
            + "not relaunching until the camera is started again",
            crashes.Count,
            CrashWindow.TotalSeconds,
            Describe(end));

          Update(run, _ => new CameraStatus(CameraState.CrashLoop));
          return;
        }

        _log.LogWarning("The camera worker {Reason}; relaunching", Describe(end));
        Update(run, _ => new CameraStatus(CameraState.Reconnecting));
      }
    }
    catch (OperationCanceledException) when (stop.IsCancellationRequested)
    {
    }
    catch (Exception ex)
    {
      _log.LogError(ex, "Camera supervisor failed; the camera is off until it is started again");
      Update(run, _ => new CameraStatus(CameraState.CrashLoop));
    }
  }

  /// <summary>Launches one worker and stays with it until it is gone — a relaunch is the next
  /// iteration's business.</summary>
  private async Task<WorkerEnd> RunWorkerAsync(Run run, CancellationToken stop)
  {
    ICameraWorkerConnection connection;

    try
    {
      connection = await _launcher.LaunchAsync(stop).ConfigureAwait(false);
    }
    catch (OperationCanceledException) when (stop.IsCancellationRequested)
    {
      return WorkerEnd.Stopped;
    }
    catch (Exception ex)
    {
      _log.LogWarning(ex, "The camera worker didn't start");

      return WorkerEnd.LaunchFailed;
    }

    run.Connection = connection;
    Worker worker = new(connection);
    Task reading = Task.CompletedTask;
    Task beating = Task.CompletedTask;
    WorkerEnd end = WorkerEnd.Unresponsive;
    Exception? failure = null;

    try
    {
      using IDisposable registration = stop.Register(() => worker.End(WorkerEnd.Stopped));

      // Watch the process before anything is asked of it, so a dying worker is reported as exited.
      connection.Exited.ContinueWith(
        _ => worker.End(WorkerEnd.Exited),
        CancellationToken.None,
        TaskContinuationOptions.ExecuteSynchronously,
        TaskScheduler.Default);

      reading = ReadLoopAsync(run, worker);

      // The reader must already be running, because the hello's answer arrives through it.
      if (await HandshakeAsync(worker).ConfigureAwait(false))
      {
        beating = HeartbeatLoopAsync(worker);

        // Only now is the worker usable.
        lock (_gate)
          run.Worker = worker;

        SendConnect(worker);
      }

      // A handshake that returns false always ends the worker, unless the hello's wait ended as
      // Cancelled, so this await does not hang after a refused hello.
      end = await worker.Ended.ConfigureAwait(false);
    }
    catch (Exception ex)
    {
      failure = ex;
    }

    // Cleared first, under the status lock, so no new command is handed to a worker being taken down.
    lock (_gate)
    {
      // The worker is cleared only if it is still the one published. A worker that never passed
      // its hello was never stored here.
      if (ReferenceEquals(run.Worker, worker))
        run.Worker = null;
    }

    // Ends the worker even when the run was left through an exception, so every waiter is failed
    // with workerLost before teardown. If the worker had already ended, this keeps the earlier
    // reason.
    worker.End(end);

    // The order matters: the process is shut down first, then the read and heartbeat loops are
    // awaited, and only then is the transport disposed. Disposing earlier would pull the
    // connection out from under loops that are still running.
    await ShutDownAsync(connection, end).ConfigureAwait(false);
    await Task.WhenAll(reading, beating).ConfigureAwait(false);
    await connection.DisposeAsync().ConfigureAwait(false);

    run.Connection = null;
    worker.Dispose();

    // The exception is rethrown only after cleanup, with its original stack, so RunAsync can log
    // it and set CrashLoop.
    if (failure is not null)
      ExceptionDispatchInfo.Capture(failure).Throw();

    return end;
  }

  /// <summary>Exchanges hellos and returns whether the worker may be used — <see cref="Run.Worker"/> is
  /// published only once this says so.</summary>
  private async Task<bool> HandshakeAsync(Worker worker)
  {
    HelloCommand hello = new() { ProtocolVersion = CameraIpc.ProtocolVersion };
    Reply reply = await RequestAsync(worker, hello, PongTimeout, CancellationToken.None).ConfigureAwait(false);

    if (reply.Event is HelloAckEvent ack)
    {
      if (!CameraIpc.Accepts(ack))
      {
        _log.LogError(
          "The camera worker {Version} speaks protocol {Theirs} and this booth {Ours}; refused, "
          + "and not relaunched until the camera is started again",
          ack.WorkerVersion,
          ack.ProtocolVersion,
          CameraIpc.ProtocolVersion);

        worker.End(WorkerEnd.VersionMismatch);
        return false;
      }

      worker.MarkAlive(_time.GetUtcNow());

      _log.LogInformation("Camera worker {Version} answered (protocol {Protocol})",
        ack.WorkerVersion, ack.ProtocolVersion);

      return true;
    }

    // A failure other than a timeout is workerLost, meaning the worker has already ended, so there
    // is nothing left to end here.
    if (reply.Event is not null)
    {
      _log.LogWarning("The camera worker answered hello with '{Type}'", reply.Event.Type);

      worker.End(WorkerEnd.Unresponsive);
    }
    else if (reply.Failure == "timeout")
    {
      _log.LogWarning("The camera worker didn't answer hello within {Seconds} s", PongTimeout.TotalSeconds);
      worker.End(WorkerEnd.Unresponsive);
    }

    return false;
  }

  /// <summary>Pings the worker, asks for a connection while there is none, and declares it dead when the
  /// answers stop.</summary>
  private async Task HeartbeatLoopAsync(Worker worker)
  {
    using PeriodicTimer timer = new(PingInterval, _time);

    try
    {
      while (await timer.WaitForNextTickAsync(worker.Lifetime).ConfigureAwait(false))
      {
        TimeSpan silence = _time.GetUtcNow() - worker.LastPong;

        // Half a ping of slack, because the timer may tick a little early. With a 15 s timeout and
        // a 2 s ping, a silence of 14 s is enough to end the worker.
        if (silence >= PongTimeout - PingInterval / 2)
        {
          _log.LogWarning("No pong from the camera worker for {Seconds:0.#} s; killing it", silence.TotalSeconds);
          worker.End(WorkerEnd.Unresponsive);
          return;
        }

        // The ping is awaited so that a broken pipe ends the worker before a connect is attempted.
        // SendConnect does nothing while a camera is connected or a connect is pending.
        await SendAsync(worker, new PingCommand { Id = NextId() }).ConfigureAwait(false);
        SendConnect(worker);
      }
    }
    catch (OperationCanceledException)
    {
    }
  }

  /// <summary>Reads the worker's events until the pipe closes.</summary>
  private async Task ReadLoopAsync(Run run, Worker worker)
  {
    try
    {
      while (true)
      {
        // A null message means the pipe reached its end normally. An exception means it broke;
        // both end the worker as PipeClosed.
        IpcEvent? message = await worker.Connection.ReadAsync(worker.Lifetime).ConfigureAwait(false);

        if (message is null)
        {
          worker.End(WorkerEnd.PipeClosed);
          return;
        }

        Handle(run, worker, message);
      }
    }
    catch (OperationCanceledException) when (worker.Lifetime.IsCancellationRequested)
    {
    }
    catch (Exception ex)
    {
      if (!worker.Lifetime.IsCancellationRequested)
        _log.LogWarning("The camera worker's pipe broke: {Error}", ex.Message);

      worker.End(WorkerEnd.PipeClosed);
    }
  }

  /// <summary>Applies one event from the worker — status first, then the waiter, so a caller that wakes
  /// on its answer already sees the status it implied.</summary>
  private void Handle(Run run, Worker worker, IpcEvent message)
  {
    // An event arriving after the worker was declared gone must not announce a state the worker no
    // longer has.
    if (worker.Ended.IsCompleted)
      return;

    // A landed frame clears the card problem; a missing card or a failed focus sets it on a ready camera.
    switch (message)
    {
      // The status changes below run before the waiter is answered, so an awaiting caller already
      // sees them.
      case CaptureCompleteEvent:
        Update(run, status => status.Problem is null ? status : status with { Problem = null });
        break;
      // A missing card is flagged only on a Ready camera, so it cannot hide a NoCamera or
      // reconnect state.
      case CaptureFailedEvent { Code: "noCard" }:
        Update(run, status => status.State != CameraState.Ready
          ? status
          : status with { Problem = "noCard" });
        break;
      case CaptureFailedEvent { Code: "focusFailed" }:
        // A focus failure is set only when there is no problem yet, so it never replaces noCard.
        Update(run, status => status is not { State: CameraState.Ready, Problem: null }
          ? status
          : status with { Problem = "focusFailed" });
        break;

      case MovieStateEvent movie:
        OnMovieState(run, movie);
        break;
      case RecordFailedEvent:
      case MovieReadyEvent:
      case ClipReadyEvent:
        OnMovieAnswer(run, worker, message);
        break;
    }

    // A correlated message goes to its waiter; one with no waiter left is logged below.
    bool answered = message.Id is { } id && worker.Answer(id, Reply.Of(message));

    switch (message)
    {
      case PongEvent pong:
        worker.MarkAlive(_time.GetUtcNow());
        OnPong(worker, pong);
        break;

      case ConnectedEvent connected:
        OnConnected(run, worker, connected);
        break;

      case DisconnectedEvent disconnected:
        OnDisconnected(run, worker, disconnected);
        break;

      case LiveViewStartedEvent started:
        OnLiveViewStarted(run, worker, started);
        break;

      case ShutterPressedEvent shutter:
        try
        {
          ShutterFires?.Invoke(this, new CameraShutter(shutter.SessionId, shutter.ShotIndex, shutter.FiresAt));
        }
        catch (Exception ex)
        {
          _log.LogError(ex, "A shutter listener threw");
        }

        break;

      case RecordStartedEvent started:
        OnRecordStarted(started);
        break;

      case ErrorEvent error:
        // Errors that answered a request reach their caller, so only unclaimed errors are matched
        // to connect or live-view ids.
        if (!answered)
          OnError(run, worker, error);

        break;

      case WarningEvent warning:
        _log.LogWarning("Camera warning {Code}: {Message}", warning.Code, warning.Message);

        if (warning.Code == "noCard")
        {
          Update(
            run,
            status => status.State != CameraState.Ready
              ? status
              : status with { Problem = "noCard" });
        }

        break;

      // An answer no waiter took — it outlived its own wait.
      case CaptureCompleteEvent or CaptureFailedEvent or BurstCompleteEvent
        or MovieReadyEvent or ClipReadyEvent or RecordFailedEvent:
        if (!answered)
          _log.LogWarning(
            "A '{Type}' arrived after its capture had stopped waiting ({Id})",
            message.Type, message.Id);

        break;
    }
  }

  /// <summary>Applies the latest busy report and decides between waiting, logging, and replacing the
  /// camera program.</summary>
  private void OnPong(Worker worker, PongEvent pong)
  {
    // A pong without both busy fields means the worker is between calls, so the
    // one-log-per-slow-call state is reset.
    if (pong.Busy is not { } call || pong.BusyMs is not { } measured)
    {
      worker.SlowCall.Clear();
      return;
    }

    TimeSpan busy = TimeSpan.FromMilliseconds(measured);
    long seconds = (long)busy.TotalSeconds;

    // Example: a call reported busy for 30000 ms or more ends the worker as Stuck, and the next
    // iteration relaunches it. One that reports 12000 ms gets a single log line.
    if (busy >= SdkCallTimeout)
    {
      _log.LogWarning(
        "The camera has been busy in {Call} for {Seconds} s; restarting the camera program",
        call,
        seconds);

      worker.End(WorkerEnd.Stuck);
      return;
    }

    if (worker.SlowCall.IsNewlyOver(call, measured, SlowCallLogAfter))
      _log.LogInformation("The camera has been busy in {Call} for {Seconds} s", call, seconds);
  }

  private void OnConnected(Run run, Worker worker, ConnectedEvent connected)
  {
    string? liveView = null;

    lock (_gate)
    {
      worker.CameraConnected = true;
      worker.ConnectId = null;

      // Live view that was wanted before the camera attached is started again here, with an id
      // that marks the stream as belonging to this worker.
      if (_liveViewWanted && worker.LiveViewId is null)
      {
        liveView = NextId();
        worker.LiveViewId = liveView;
      }
    }

    _log.LogInformation(
      "Camera connected: {Model} (battery {Battery})",
      connected.Model,
      connected.Battery);

    CameraIdentity camera = CameraIdentity.From(connected);

    // A connect resets the camera to Ready, keeps the live-view source, and clears any problem.
    Update(run, status => new CameraStatus(
      CameraState.Ready,
      camera,
      status.LiveView,
      null));

    if (liveView is not null)
      SendAsync(worker, new StartLiveViewCommand { Id = liveView });
  }

  private void OnDisconnected(Run run, Worker worker, DisconnectedEvent disconnected)
  {
    lock (_gate)
    {
      worker.CameraConnected = false;

      // A stream cannot outlive the connection.
      worker.LiveViewId = null;
    }

    _log.LogWarning("Camera disconnected ({Reason})", disconnected.Reason);
    Update(run, _ => new CameraStatus(CameraState.NoCamera));
  }

  private void OnLiveViewStarted(Run run, Worker worker, LiveViewStartedEvent started)
  {
    bool mine;

    lock (_gate)
    {
      // A start that lost the race to a stop — or to a disconnect — is ignored.
      mine = _liveViewWanted && worker.LiveViewId is not null;
    }

    if (!mine)
      return;

    LiveViewSource source = new(started.MmfName, started.Width, started.Height);

    Update(run, status => status with { LiveView = source });
  }

  /// <summary>Correlates an error with the request it answers: a failed connect, a failed live-view
  /// start, or anything else.</summary>
  /// <remarks>A failed connect names its problem only for <c>cameraInUse</c> and <c>driverMissing</c>;
  /// a camera in use is not asked again before <see cref="CameraInUseRetry"/> has passed.</remarks>
  private void OnError(Run run, Worker worker, ErrorEvent error)
  {
    bool inResponseToConnect = false;
    bool inResponseToLiveView = false;

    lock (_gate)
    {
      if (error.Id is not null && error.Id == worker.ConnectId)
      {
        worker.ConnectId = null;
        inResponseToConnect = true;

        if (error.Code == "cameraInUse")
          worker.NextConnectAt = worker.ConnectSentAt + CameraInUseRetry;
      }
      else if (error.Id is not null && error.Id == worker.LiveViewId)
      {
        worker.LiveViewId = null;
        inResponseToLiveView = true;
      }
    }

    if (inResponseToConnect)
    {
      string? problem = error.Code is "cameraInUse" or "driverMissing"
        ? error.Code
        : null;
      // The log line is written only when the state or problem actually changes, so a camera that
      // stays in use does not warn on every retry.
      CameraStatus before = Status;

      if (before.State != CameraState.NoCamera || before.Problem != problem)
        _log.LogWarning("No camera: {Code} {Message}", error.Code, error.Message);

      Update(run, _ => new CameraStatus(CameraState.NoCamera, Problem: problem));
    }
    else if (inResponseToLiveView)
    {
      _log.LogWarning("Live view didn't start: {Code} {Message}", error.Code, error.Message);
    }
    else
    {
      _log.LogWarning("Camera worker error {Code} for '{Id}': {Message}", error.Code, error.Id, error.Message);
    }
  }

  /// <summary>Asks for a connection, unless one is pending, one is established, or the last one failed
  /// too recently to be worth re-sending.</summary>
  private void SendConnect(Worker worker)
  {
    // The id and the send time are taken outside the lock. An id that goes unused is simply
    // skipped.
    string id = NextId();
    DateTimeOffset sentAt = _time.GetUtcNow();

    lock (_gate)
    {
      if (worker.CameraConnected || worker.ConnectId is not null)
        return;

      // Half a ping of grace: the timer's tick may land a hair early and would otherwise wait out a
      // whole extra beat.
      if (sentAt + PingInterval / 2 < worker.NextConnectAt)
        return;

      worker.ConnectId = id;
      worker.ConnectSentAt = sentAt;
    }

    SendAsync(worker, new ConnectCommand { Id = id });
  }

  // Requests.
  // -----------------------------------------------------------------------

  /// <summary>Sends <paramref name="command"/> and waits for the event that answers it.</summary>
  private async Task<Reply> RequestAsync(
    Worker worker,
    IpcCommand command,
    TimeSpan timeout,
    CancellationToken cancellationToken)
  {
    string id = NextId();
    // The waiter is registered before the command is sent, so an answer that arrives quickly
    // cannot miss it.
    TaskCompletionSource<Reply> waiter = worker.Expect(id);

    using CancellationTokenSource deadline = new(timeout, _time);
    using CancellationTokenRegistration onTimeout = deadline.Token.Register(() => worker.Answer(id, Reply.Failed("timeout")));
    using CancellationTokenRegistration onCancellation = cancellationToken.Register(() => worker.Answer(id, Reply.Failed(Cancelled)));

    // If the send fails, the worker ends and every waiter is failed with workerLost, so this await
    // still finishes.
    await SendAsync(worker, command with { Id = id }).ConfigureAwait(false);

    return await waiter.Task.ConfigureAwait(false);
  }

  /// <summary>Sends a command; a failure to send ends the worker.</summary>
  private async Task SendAsync(Worker worker, IpcCommand command)
  {
    try
    {
      // Commands may be sent from any thread; the shown code does not order them against each
      // other.
      await worker.Connection.SendAsync(command, worker.Lifetime).ConfigureAwait(false);
    }
    catch (Exception ex)
    {
      if (!worker.Lifetime.IsCancellationRequested)
        _log.LogWarning("Couldn't send '{Type}' to the camera worker: {Error}", command.Type, ex.Message);

      worker.End(WorkerEnd.PipeClosed);
    }
  }

  /// <summary>The worker that may be asked for a camera operation, or null when there is no usable one:
  /// none is running, none is connected, or none has answered its hello yet.</summary>
  private Worker? ConnectedWorker()
  {
    lock (_gate)
      return _run?.Worker is { CameraConnected: true } worker ? worker : null;
  }

  // Statuses.
  // -----------------------------------------------------------------------

  /// <summary>Applies <paramref name="change"/> to the status, announces a change in it. Ignored once
  /// the run has been stopped, so a worker that dies during shutdown does not restate the camera.</summary>
  private void Update(Run run, Func<CameraStatus, CameraStatus> change)
  {
    CameraStatus before;
    CameraStatus after;

    lock (_gate)
    {
      // Updates from a run that has been stopped or replaced are dropped.
      if (!ReferenceEquals(_run, run))
        return;

      before = _status;
      after = change(before);

      // Record equality means a change that alters nothing raises no event.
      if (after == before)
        return;

      _status = after;
    }

    Announce(before, after);
  }

  private void Announce(CameraStatus before, CameraStatus after)
  {
    if (before.State != after.State)
      _log.LogInformation("Camera {From} -> {To}", before.State, after.State);

    try
    {
      // Raised outside the lock, and a listener that throws is logged so it cannot break the read
      // loop.
      StatusChanged?.Invoke(this, EventArgs.Empty);
    }
    catch (Exception ex)
    {
      _log.LogError(ex, "A camera status listener threw");
    }
  }

  private string NextId() =>
    "b" + Interlocked.Increment(ref _nextRequestId).ToString(CultureInfo.InvariantCulture);

  /// <summary>How a run's end reads in the log.</summary>
  private static string Describe(WorkerEnd end) => end switch
  {
    WorkerEnd.LaunchFailed => "didn't start",
    WorkerEnd.Exited => "exited",
    WorkerEnd.PipeClosed => "closed its pipe",
    WorkerEnd.Unresponsive => "stopped answering",
    WorkerEnd.Stuck => "was stuck in one camera call",
    _ => end.ToString(),
  };

  // Recording.
  // -----------------------------------------------------------------------

  /// <summary>How long a clip waits for its answer: twice its longest length, plus a margin.</summary>
  public static TimeSpan RecordTimeout(int maxMs) =>
    2 * TimeSpan.FromMilliseconds(maxMs) + RecordTimeoutMargin;

  /// <summary>Raised when the worker confirms that a recording has begun rolling.</summary>
  public event EventHandler<CameraRecordingStarted>? RecordingStarted;

  /// <summary>Readies the body for one recording for <paramref name="purpose"/>, applying
  /// <paramref name="values"/>.</summary>
  /// <exception cref="OperationCanceledException"><paramref name="cancellationToken"/> was cancelled.</exception>
  internal async Task<CameraPrepareResult> PrepareMovieAsync(
    string sessionId,
    string purpose,
    IReadOnlyDictionary<string, string> values,
    CancellationToken cancellationToken)
  {
    cancellationToken.ThrowIfCancellationRequested();

    Worker? worker = ConnectedWorker();

    if (worker is null)
      return CameraPrepareResult.Failed("notReady", retryable: true);

    PrepareMovieCommand command = new() { SessionId = sessionId, Purpose = purpose, Values = values };

    Reply reply = await RequestAsync(worker, command, PrepareTimeout, cancellationToken).ConfigureAwait(false);

    if (reply.Failure == Cancelled)
      throw new OperationCanceledException(cancellationToken);

    return reply.Event switch
    {
      MovieReadyEvent ready => CameraPrepareResult.Ready(ready.Width, ready.Height, ready.Fps, ready.RecordLeadMs),
      RecordFailedEvent failed => CameraPrepareResult.Failed(failed.Code, failed.Retryable),
      ErrorEvent error => CameraPrepareResult.Failed(error.Code),
      _ => CameraPrepareResult.Failed(reply.Failure ?? "workerLost", retryable: true),
    };
  }

  /// <summary>Captures one clip: the body rolls for at most <paramref name="maxMs"/> — or until
  /// <see cref="StopRecord"/> says so — and the answer arrives with the file at
  /// <see cref="CameraClipResult.StagingPath"/>. Out-of-range durations are refused here, so they never
  /// reach the worker.</summary>
  /// <exception cref="OperationCanceledException"><paramref name="cancellationToken"/> was cancelled
  /// (after asking the worker to end the recording).</exception>
  internal async Task<CameraClipResult> RecordAsync(string sessionId, int maxMs, CancellationToken cancellationToken)
  {
    cancellationToken.ThrowIfCancellationRequested();

    if (!CameraIpc.IsValidRecordDuration(maxMs))
      return CameraClipResult.Failed("invalidCommand");

    Worker? worker = ConnectedWorker();

    if (worker is null)
      return CameraClipResult.Failed("notReady", retryable: true);

    RecordCommand command = new() { SessionId = sessionId, MaxMs = maxMs };

    Reply reply = await RequestAsync(worker, command, RecordTimeout(maxMs), cancellationToken)
      .ConfigureAwait(false);

    if (reply.Failure == Cancelled)
    {
      // The camera is asked to stop rolling before cancellation is reported, so the body does not
      // keep recording.
      StopRecord(sessionId);

      throw new OperationCanceledException(cancellationToken);
    }

    return reply.Event switch
    {
      ClipReadyEvent clip => CameraClipResult.Recorded(clip.Path, clip.Bytes, clip.RecordedMs),
      RecordFailedEvent failed => CameraClipResult.Failed(failed.Code, failed.Retryable),
      ErrorEvent error => CameraClipResult.Failed(error.Code),
      _ => CameraClipResult.Failed(reply.Failure ?? "workerLost", retryable: true),
    };
  }

  /// <summary>Tells the worker to end the recording in progress — fire and forget.</summary>
  internal void StopRecord(string sessionId)
  {
    Worker? worker = ConnectedWorker();

    if (worker is not null)
      SendAsync(worker, new StopRecordCommand { Id = NextId(), SessionId = sessionId });
  }

  /// <summary>Takes the camera back out of movie mode and waits for the worker to confirm it; true when
  /// there is no camera to take back.</summary>
  internal async Task<bool> EndMovieAsync(CancellationToken cancellationToken)
  {
    cancellationToken.ThrowIfCancellationRequested();

    Worker? worker = ConnectedWorker();

    // With no connected camera there is no movie mode to leave, so this counts as done.
    if (worker is null)
      return true;

    Reply reply = await RequestAsync(worker, new EndMovieCommand(), RequestTimeout, cancellationToken)
      .ConfigureAwait(false);

    if (reply.Failure == Cancelled)
      throw new OperationCanceledException(cancellationToken);

    if (reply.Event is MovieStateEvent)
      return true;

    string code = reply.Event is ErrorEvent error ? error.Code : reply.Failure ?? "workerLost";
    _log.LogWarning("The camera didn't say it went back from movie mode: {Code}", code);

    return false;
  }

  /// <summary>Holds the movie state the worker reported while a camera is known.</summary>
  private void OnMovieState(Run run, MovieStateEvent movie)
  {
    CameraMovieState state = CameraMovieState.From(movie);

    // The movie state is kept only while a camera identity is known; otherwise it is dropped.
    Update(run, status => status.Camera is null
      ? status
      : status with { Movie = state });
  }

  /// <summary>A failed recording or download that is still awaited sets the movie problem on a ready
  /// camera; any other movie answer but a failure clears it.</summary>
  private void OnMovieAnswer(Run run, Worker worker, IpcEvent message)
  {
    if (message is RecordFailedEvent failed)
    {
      if (failed.Code is "recordFailed" or "downloadFailed"
        && failed.Id is { } id
        && worker.Waits(id))
      {
        Update(
          run,
          status => status.State != CameraState.Ready
            ? status
            : status with { MovieProblem = failed.Code });
      }

      return;
    }

    Update(
      run,
      status => status.MovieProblem is null
        ? status
        : status with { MovieProblem = null });
  }

  /// <summary>Announces the worker's confirmation that a recording has begun rolling.</summary>
  private void OnRecordStarted(RecordStartedEvent started)
  {
    try
    {
      RecordingStarted?.Invoke(this, new CameraRecordingStarted(started.SessionId));
    }
    catch (Exception ex)
    {
      _log.LogError(ex, "A recording listener threw");
    }
  }

  // -----------------------------------------------------------------------

  /// <summary>Closes the worker's pipe and gives it <see cref="ExitWait"/> to exit before killing it;
  /// a worker that failed is killed at once.</summary>
  private async Task ShutDownAsync(ICameraWorkerConnection connection, WorkerEnd end)
  {
    // Only a deliberate stop or a refused version gets a graceful exit. A failed worker is killed
    // at once.
    if (end is WorkerEnd.Stopped or WorkerEnd.VersionMismatch)
    {
      // The wait starts before the pipe is closed, so an exit that happens immediately is not
      // missed.
      Task exited = connection.Exited.WaitAsync(ExitWait, _time);
      connection.ClosePipe();

      try
      {
        await exited.ConfigureAwait(false);
      }
      catch (TimeoutException)
      {
        _log.LogWarning(
          "The camera worker didn't exit within {Ms} ms of its pipe closing; killing it",
          ExitWait.TotalMilliseconds);

        connection.Kill();
      }
    }
    else
    {
      connection.Kill();
      connection.ClosePipe();
    }
  }

  /// <summary>One run of the worker, from launch to the last event.</summary>
  private sealed class Run
  {
    private ICameraWorkerConnection? _connection;

    public CancellationTokenSource Cts { get; } = new();
    public Task Task { get; set; } = Task.CompletedTask;

    /// <summary>The worker that has said hello — what captures are handed to. Null until the handshake
    /// succeeds, and cleared again before that worker's teardown.</summary>
    public Worker? Worker { get; set; }

    /// <summary>The worker's transport.</summary>
    public ICameraWorkerConnection? Connection
    {
      get => Volatile.Read(ref _connection);
      set => Volatile.Write(ref _connection, value);
    }
  }

  /// <summary>One live worker: its transport and the requests waiting on it.</summary>
  private sealed class Worker : IDisposable
  {
    private readonly TaskCompletionSource<WorkerEnd> _ended =
      new(TaskCreationOptions.RunContinuationsAsynchronously);

    private readonly ConcurrentDictionary<string, TaskCompletionSource<Reply>> _pending =
      new(StringComparer.Ordinal);

    private readonly CancellationTokenSource _lifetime = new();

    /// <summary>The last pong, in UTC ticks — read and written from two threads.</summary>
    private long _lastPongTicks;

    public Worker(ICameraWorkerConnection connection)
    {
      Connection = connection;
      Lifetime = _lifetime.Token;
    }

    public ICameraWorkerConnection Connection { get; }
    public CancellationToken Lifetime { get; }

    /// <summary>Resolves to how the worker ended once it is gone.</summary>
    public Task<WorkerEnd> Ended => _ended.Task;

    public DateTimeOffset LastPong => new(Interlocked.Read(ref _lastPongTicks), TimeSpan.Zero);

    /// <summary>Guarded by the supervisor's lock.</summary>
    public bool CameraConnected { get; set; }

    /// <summary>Guarded by the supervisor's lock.</summary>
    public string? ConnectId { get; set; }

    /// <summary>When <see cref="ConnectId"/>'s command went out.</summary>
    public DateTimeOffset ConnectSentAt { get; set; }

    /// <summary>Earliest time another connect may be sent. Guarded by the supervisor's lock.</summary>
    public DateTimeOffset NextConnectAt { get; set; } = DateTimeOffset.MinValue;

    /// <summary>Guarded by the supervisor's lock.</summary>
    public string? LiveViewId { get; set; }

    /// <summary>What the worker has most recently reported about its own busyness.</summary>
    public SlowCallWatch SlowCall { get; } = new();

    public void MarkAlive(DateTimeOffset at) =>
      Interlocked.Exchange(ref _lastPongTicks, at.UtcTicks);

    /// <summary>Registers a waiter for the request carrying <paramref name="id"/>.</summary>
    /// <remarks>Already failed when the worker has ended, since nothing would ever answer it.</remarks>
    public TaskCompletionSource<Reply> Expect(string id)
    {
      TaskCompletionSource<Reply> waiter = new(TaskCreationOptions.RunContinuationsAsynchronously);
      // The waiter is stored first and the ended state checked afterward, so a request made during
      // End is failed either by End's sweep or by this check.
      _pending[id] = waiter;

      if (_ended.Task.IsCompleted)
        Answer(id, Reply.Failed("workerLost"));

      return waiter;
    }

    /// <summary>Completes the waiter with this id; false when no one is waiting any more.</summary>
    public bool Answer(string id, Reply reply) =>
      _pending.TryRemove(id, out TaskCompletionSource<Reply>? waiter) && waiter.TrySetResult(reply);

    /// <summary>Whether a request carrying this id is still waiting on this worker.</summary>
    public bool Waits(string id) => _pending.ContainsKey(id);

    /// <summary>Declares the worker gone, failing every outstanding waiter with
    /// <c>workerLost</c>.</summary>
    public void End(WorkerEnd reason)
    {
      // Only the first reason is kept; later calls change nothing.
      if (!_ended.TrySetResult(reason))
        return;

      // Cancelling the lifetime stops the read loop, the heartbeat and any sends in progress.
      _lifetime.Cancel();

      // ConcurrentDictionary allows removing entries while its keys are being enumerated.
      foreach (string id in _pending.Keys)
        Answer(id, Reply.Failed("workerLost"));
    }

    public void Dispose() => _lifetime.Dispose();
  }

  /// <summary>What the worker has most recently reported about one call it is busy with — decides when
  /// a slow call earns its one log line.</summary>
  /// <remarks>Only used on the read loop's thread, so it needs no lock of its own.</remarks>
  private sealed class SlowCallWatch
  {
    /// <summary>The call the current report is about; null between calls.</summary>
    private string? _call;

    /// <summary>How long that call had been running, as last reported, in milliseconds.</summary>
    private long _busyMs;
    private bool _logged;

    /// <summary>Records the report; true exactly once per call that runs longer than
    /// <paramref name="after"/>.</summary>
    /// <remarks>A different call, or a running time that went backwards, starts a new call.</remarks>
    public bool IsNewlyOver(string call, long busyMs, TimeSpan after)
    {
      // A different call, or a busy time that went down, means a new call, so it may be logged
      // once again.
      if (call != _call || busyMs < _busyMs)
        _logged = false;

      _call = call;
      _busyMs = busyMs;

      if (_logged || TimeSpan.FromMilliseconds(busyMs) <= after)
        return false;

      _logged = true;
      return true;
    }

    /// <summary>Forgets the current call — the worker reports nothing while it is between calls.</summary>
    public void Clear()
    {
      _call = null;
      _busyMs = 0;
      _logged = false;
    }
  }

  /// <summary>The outcome of one request's wait: the event that answered it, or a reason the wait ended
  /// first.</summary>
  private readonly record struct Reply(IpcEvent? Event, string? Failure)
  {
    public static Reply Of(IpcEvent message) => new(message, null);
    public static Reply Failed(string code) => new(null, code);
  }

  /// <summary>Why a run of the worker ended.</summary>
  private enum WorkerEnd
  {
    /// <summary>The host asked it to stop.</summary>
    Stopped,

    /// <summary>Its protocol does not match the booth's — relaunching cannot help.</summary>
    VersionMismatch,

    /// <summary>The process could not be started at all.</summary>
    LaunchFailed,

    /// <summary>The process is gone on its own.</summary>
    Exited,

    /// <summary>Its pipe closed or broke.</summary>
    PipeClosed,

    /// <summary>It stopped answering.</summary>
    Unresponsive,

    /// <summary>One camera call ran longer than <see cref="SdkCallTimeout"/>; the remedy is a fresh
    /// camera program.</summary>
    Stuck,
  }

  /// <summary>The failure a waiter gets when its request is cancelled.</summary>
  private const string Cancelled = "cancelled";
}
