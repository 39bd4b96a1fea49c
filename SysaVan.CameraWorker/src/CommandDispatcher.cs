/*
 * Receives booth commands, checks their arguments, and queues each driver call on the SDK thread
 * through Enqueue with a result callback and an exception callback, so every answer is built from
 * the driver's result or from the exception it threw. Driver events flow the other way: the
 * constructor forwards each one to the send delegate, stamped with the id of the command that
 * started the work when one is recorded. The id maps and the end-movie queue are shared between
 * the SDK-thread callbacks that fill them and the event handlers that empty them. Capture, burst
 * and movie commands are answered by later driver events; the rest are answered from the call's
 * own result.
 */
using System.Collections.Concurrent;
using SysaVan.CameraWorker.Drivers;
using SysaVan.CameraWorker.Ipc;
using SysaVan.CameraWorker.Sdk;

namespace SysaVan.CameraWorker;

/// <summary>
/// Translates booth commands into driver calls on the SDK thread, and driver events into IPC
/// events. Every command gets exactly one terminal answer carrying its id: a result, an error, or
/// <c>captureFailed</c> for a capture. Commands that need no answer on success (<c>stopLiveView</c>,
/// <c>focus</c>) answer only when they fail.
/// </summary>
internal sealed class CommandDispatcher
{
    /// <summary>
    /// A session id may hold letters, digits, `-`, `_`, at most 64.
    /// </summary>
    private const int MaxSessionIdLength = 64;

    /// <summary>
    /// Driver calls reach the driver only as delegates queued here.
    /// </summary>
    private readonly SdkThread _sdk;
    /// <summary>
    /// Sink for every outgoing event; called from SDK-thread callbacks, from driver event handlers,
    /// and from Dispatch itself for validation errors and pongs.
    /// </summary>
    private readonly Action<IpcEvent> _send;
    private readonly WorkerLog _log;

    /// <summary>
    /// The command id behind a capture, so its completion answers it. Keyed by session and shot
    /// index. Entries are removed on completion, so the map holds only captures still in flight.
    /// </summary>
    private readonly ConcurrentDictionary<(string SessionId, int ShotIndex), string> _captureIds = new();

    /// <summary>The command id behind a session's burst.</summary>
    private readonly ConcurrentDictionary<string, string> _burstIds = new(StringComparer.Ordinal);

    /// <summary>
    /// The command id behind a session's movie `prepare`, keyed by session.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _prepareIds = new(StringComparer.Ordinal);
    /// <summary>
    /// The command id behind a session's `record`, taken back by the clipReady or recordFailed
    /// event for that session.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _recordIds = new(StringComparer.Ordinal);

    /// <summary>
    /// The command ids behind each accepted `endMovie`, FIFO, answered in order by `movieEnded`.
    /// </summary>
    private readonly ConcurrentQueue<string> _endMovieIds = new();

    /// <summary>
    /// Wires every driver event to the send delegate, so events raised before construction reach no
    /// one.
    /// </summary>
    public CommandDispatcher(SdkThread sdk, ICameraDriver driver, Action<IpcEvent> send, WorkerLog log)
    {
        _sdk = sdk;
        _send = send;
        _log = log;

        // Unsolicited events answer no command, so any id the driver left on them is cleared with
        // a record copy before sending.
        driver.Connected += (_, e) => send(e with { Id = null });
        driver.Disconnected += (_, e) => send(e with { Id = null });
        driver.Warning += (_, e) => send(e with { Id = null });
        driver.ShutterPressed += (_, e) => send(e with { Id = null });
        // A capture's outcome takes the id stored for its (session, shot) pair and removes it; if
        // none was stored, the event goes out with a null id.
        driver.Captured += (_, e) => send(e with { Id = TakeCaptureId(e.SessionId, e.ShotIndex) });
        driver.CaptureFailed += (_, e) => send(e with { Id = TakeCaptureId(e.SessionId, e.ShotIndex) });
        // Bursts are matched by session alone, so at most one burst id per session is remembered.
        driver.BurstComplete += (_, e) => send(e with { Id = TakeBurstId(e.SessionId) });
        driver.BurstFailed += (_, e) => send(e with { Id = TakeBurstId(e.SessionId) });
        driver.MovieStateChanged += (_, e) => send(e with { Id = null });
        // Prepare and record outcomes each drain their own map, so a session can have a prepare
        // and a record pending without one taking the other's id.
        driver.MovieReady += (_, e) => send(e with { Id = TakeId(_prepareIds, e.SessionId) });
        driver.PrepareFailed += (_, e) => send(e with { Id = TakeId(_prepareIds, e.SessionId) });
        driver.RecordStarted += (_, e) => send(e with { Id = null });
        driver.ClipReady += (_, e) => send(e with { Id = TakeId(_recordIds, e.SessionId) });
        driver.RecordFailed += (_, e) => send(e with { Id = TakeId(_recordIds, e.SessionId) });
        // Matched by arrival order, not by session: the first movieEnded answers the oldest
        // accepted endMovie, and one arriving with the queue empty carries no id.
        driver.MovieEnded += (_, e) =>
            send(e with { Id = _endMovieIds.TryDequeue(out var id) ? id : null });

        // Busy back-off is reported as an id-less warning naming the call being retried, not as an
        // answer to any command.
        sdk.BusyBackOff += name => send(new WarningEvent
        {
            Code = "busy",
            Message = $"The camera is busy; '{name}' tries again in a moment"
        });
    }

    /// <summary>
    /// Runs on the caller's thread; validation failures and pongs are sent from here, everything
    /// else is queued and answered later from the SDK thread's callbacks.
    /// </summary>
    public void Dispatch(IpcCommand command)
    {
        switch (command)
        {
            case HelloCommand hello:
                // A version mismatch is logged but not refused. The ack still names this worker's protocol,
                // and the booth decides whether it can go on.
                if (hello.ProtocolVersion != CameraIpc.ProtocolVersion)
                {
                    _log.Warn($"The booth speaks protocol {hello.ProtocolVersion}, this worker {CameraIpc.ProtocolVersion}; answering with {CameraIpc.ProtocolVersion}");
                }

                // The call ignores the driver and always succeeds, but it still goes through the
                // SDK queue like the other driver commands.
                Run(command, _ => DriverResult.Ok, _ => new HelloAckEvent
                {
                    Id = command.Id,
                    ProtocolVersion = CameraIpc.ProtocolVersion,
                    WorkerVersion = WorkerVersion.Current
                });
                return;

            case ListCamerasCommand:
                // A null list from the driver is sent as an empty one.
                Run(command, driver => driver.ListCameras(),
                    result => new CameraListEvent { Id = command.Id, Cameras = result.Value ?? [] });
                return;

            case ConnectCommand connect:
                // The driver's result already is the event to send; only the command id is stamped
                // on, and a successful result is assumed to carry a value.
                Run(command, driver => driver.Connect(connect.CameraId),
                    result => result.Value! with { Id = command.Id });
                return;

            case DisconnectCommand:
                Run(command, driver => driver.Disconnect(),
                    _ => new DisconnectedEvent { Id = command.Id, Reason = "requested" });
                return;

            case StartLiveViewCommand:
                Run(command, driver => driver.StartLiveView(),
                    result => result.Value! with { Id = command.Id });
                return;

            case StopLiveViewCommand:
                // Replying null means success sends nothing; only a refusal or an exception
                // produces an error event.
                Run(command, driver => driver.StopLiveView(), _ => null);
                return;

            case FocusCommand:
                Run(command, driver => driver.Focus(), _ => null);
                return;

            case CaptureCommand capture:
                DispatchCapture(capture);
                return;

            case BurstCommand burst:
                DispatchBurst(burst);
                return;

            case GetPropertiesCommand:
                Run(command, driver => driver.GetProperties(),
                    result => new PropertiesEvent { Id = command.Id, Properties = result.Value ?? [] });
                return;

            case SetPropertyCommand set:
                // A missing or blank name is refused before anything is queued.
                if (string.IsNullOrWhiteSpace(set.Name))
                {
                    _send(Error(command, "invalidCommand", "setProperty needs a name"));
                    return;
                }

                Run(command, driver => SetThenRead(driver, set.Name, set.Value),
                    result => new PropertiesEvent { Id = command.Id, Properties = result.Value ?? [] });
                return;

            case PingCommand:
                // Answered at once without queueing, so a ping gets through even while the SDK
                // thread is inside a long driver call, and it reports that call.
                _send(Pong(command));
                return;

            case GetEvfCapsCommand:
                Run(command, driver => driver.GetEvfCaps(), result => result.Value! with { Id = command.Id });
                return;

            case SetEvfZoomCommand zoom:
                Run(command, driver => driver.SetEvfZoom(zoom.Zoom), result => result.Value! with { Id = command.Id });
                return;

            case SetEvfZoomPositionCommand position:
                Run(command, driver => driver.SetEvfZoomPosition(position.X, position.Y),
                    result => result.Value! with { Id = command.Id });
                return;

            case GetEvfStateCommand:
                Run(command, driver => driver.GetEvfState(), result => result.Value! with { Id = command.Id });
                return;

            case PrepareMovieCommand prepare:
                DispatchPrepareMovie(prepare);
                return;

            case RecordCommand rec:
                DispatchRecord(rec);
                return;

            case StopRecordCommand stop:
                // Success is silent here; the clip itself arrives through clipReady under the
                // record command's id.
                if (!IsValidSessionId(stop.SessionId))
                {
                    _send(Error(command, "invalidCommand", "stopRecord needs a session id"));
                    return;
                }
                Run(command, driver => driver.StopRecord(stop.SessionId), _ => null);
                return;

            // `endMovie` answers only on refusal: success is a `movieEnded` event, which names the
            // command through this queue like the other per-session answers do.
            case EndMovieCommand:
                DispatchEndMovie(command);
                return;

            default:
                // Unknown command types get no answer at all; only the log records them.
                _log.Warn($"No handler for '{command.Type}'; ignored");
                return;
        }
    }

    /// <summary>
    /// Letters, digits, `-` or `_`, 1-64 characters: what a session id may hold.
    /// </summary>
    internal static bool IsValidSessionId(string? sessionId) =>
        !string.IsNullOrEmpty(sessionId) &&
        sessionId.Length <= MaxSessionIdLength &&
        sessionId.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_');

    /// <summary>
    /// The capture is answered by a captured or captureFailed event from the driver, or by a
    /// captureFailed built here when validation, the driver result or the queue fails.
    /// </summary>
    private void DispatchCapture(CaptureCommand capture)
    {
        // Bad input is refused as not retryable, e.g. shotIndex -1 gives captureFailed with code
        // invalidCommand and retryable false.
        if (!IsValidSessionId(capture.SessionId) || capture.ShotIndex < 0 || capture.PreTriggerMs < 0)
        {
            _send(CaptureFailed(capture, "invalidCommand", retryable: false));
            return;
        }

        // The (session, shot) pair, e.g. ("s1", 3), is the key the completion event is matched on.
        var key = (capture.SessionId, capture.ShotIndex);
        // The id is stored before driver.Capture runs, so a completion event raised during the
        // call can already find it.
        _sdk.Enqueue(capture.Type,
            driver => { _captureIds[key] = capture.Id; return driver.Capture(capture.SessionId, capture.ShotIndex, capture.PreTriggerMs); },
            result =>
            {
                if (!result.IsOk)
                {
                    // A refused start removes the stored id and is answered directly; a busy
                    // camera or a notConnected code is marked retryable, any other code is not.
                    _captureIds.TryRemove(key, out _);
                    _send(CaptureFailed(capture, result.Code ?? "driverError",
                        retryable: result.IsBusy || result.Code == "notConnected"));
                }
            },
            ex =>
            {
                _captureIds.TryRemove(key, out _);
                // A cancellation is reported as stopping, any other exception as driverError; both
                // are marked retryable.
                _send(CaptureFailed(capture, ex is OperationCanceledException ? "stopping" : "driverError", retryable: true));
            });
    }

    private void DispatchBurst(BurstCommand burst)
    {
        // Burst duration limits are CameraIpc's; a refusal here answers with the burst's id and
        // session.
        if (!IsValidSessionId(burst.SessionId) || !CameraIpc.IsValidBurstDuration(burst.DurationMs))
        {
            _send(BurstFailed(burst, "invalidCommand", retryable: false));
            return;
        }

        _sdk.Enqueue(burst.Type, driver =>
        {
            // Unlike a capture, the burst id is stored only after the driver accepts the start, so
            // a refused burst leaves nothing for a later event to pick up; a second accepted burst
            // for the same session replaces the first's id.
            var started = driver.Burst(burst.SessionId, burst.DurationMs);
            if (started.IsOk)
            {
                _burstIds[burst.SessionId] = burst.Id;
            }

            return started;
        }, result =>
        {
            if (!result.IsOk)
            {
                _send(BurstFailed(burst, result.Code ?? "driverError",
                    retryable: result.IsBusy || result.Code == "notConnected"));
            }
        },
        ex => _send(BurstFailed(burst, ex is OperationCanceledException ? "stopping" : "driverError", retryable: true)));
    }

    private void DispatchPrepareMovie(PrepareMovieCommand prepare)
    {
        // An unknown purpose or bad session id answers with recordFailed, the same failure event
        // record uses.
        if (!IsValidSessionId(prepare.SessionId) || !MoviePurposes.IsKnown(prepare.Purpose))
        {
            _send(RecordFailed(prepare, prepare.SessionId, "invalidCommand", retryable: false));
            return;
        }

        // Missing values become an empty ordinal dictionary so the driver is never handed null.
        var values = prepare.Values ?? new Dictionary<string, string>(StringComparer.Ordinal);
        DispatchMovie(prepare, prepare.SessionId, _prepareIds,
            driver => driver.PrepareMovie(prepare.SessionId, prepare.Purpose, values));
    }

    private void DispatchRecord(RecordCommand rec)
    {
        if (!IsValidSessionId(rec.SessionId) || !CameraIpc.IsValidRecordDuration(rec.MaxMs))
        {
            _send(RecordFailed(rec, rec.SessionId, "invalidCommand", retryable: false));
            return;
        }

        DispatchMovie(rec, rec.SessionId, _recordIds,
            driver => driver.Record(rec.SessionId, rec.MaxMs));
    }

    /// <summary>
    /// Shared by prepare and record: the id goes into the given map only when the driver accepts
    /// the start, and any refusal or exception is answered with recordFailed for the session,
    /// retryable by the same rules as captures.
    /// </summary>
    private void DispatchMovie(IpcCommand command, string sessionId, ConcurrentDictionary<string, string> ids,
        Func<ICameraDriver, DriverResult> call)
    {
        _sdk.Enqueue(command.Type, driver =>
        {
            var started = call(driver);
            if (started.IsOk)
            {
                // Keyed by session, so a later accepted command for the same session overwrites
                // the pending id.
                ids[sessionId] = command.Id;
            }

            return started;
        }, result =>
        {
            if (!result.IsOk)
            {
                _send(RecordFailed(command, sessionId, result.Code ?? "driverError",
                    retryable: result.IsBusy || result.Code == "notConnected"));
            }
        },
        ex => _send(RecordFailed(command, sessionId, ex is OperationCanceledException ? "stopping" : "driverError",
            retryable: true)));
    }

    /// <summary>
    /// An id joins the queue only when the camera accepts the end; a refusal is answered with a
    /// plain error and takes no place in the queue, so queued ids stay in step with accepted ends.
    /// </summary>
    private void DispatchEndMovie(IpcCommand command)
    {
        _sdk.Enqueue(command.Type, driver =>
        {
            var started = driver.EndMovie();
            if (started.IsOk)
            {
                _endMovieIds.Enqueue(command.Id);
            }

            return started;
        }, result =>
        {
            if (!result.IsOk)
            {
                _send(Error(command, result.Code ?? "driverError", result.Message ?? "The camera refused"));
            }
        },
        ex => _send(ex is OperationCanceledException
            ? Error(command, "stopping", "The camera worker is stopping")
            : Error(command, "driverError", ex.Message)));
    }

    /// <summary>
    /// Run a driver call on the SDK thread and turn its result into the command's answer.
    /// </summary>
    private void Run<TResult>(IpcCommand command, Func<ICameraDriver, TResult> call,
        Func<TResult, IpcEvent?> reply) where TResult : DriverResult
    {
        _sdk.Enqueue(command.Type, call, result =>
        {
            // A failed result becomes an error event with fallback code and message; a successful
            // one goes through reply, which may return null to send nothing.
            var outcome = result.IsOk
                ? reply(result)
                : Error(command, result.Code ?? "driverError", result.Message ?? "The camera refused");
            if (outcome is not null)
            {
                _send(outcome);
            }
        },
        ex => _send(ex is OperationCanceledException
            ? Error(command, "stopping", "The camera worker is stopping")
            : Error(command, "driverError", ex.Message)));
    }

    private PongEvent Pong(IpcCommand ping)
    {
        // InFlight is read once so the name and elapsed time come from the same call.
        var inFlight = _sdk.InFlight;
        // Busy and BusyMs are both null when nothing is running; elapsed time is truncated to
        // whole milliseconds, e.g. 1234.7 ms is sent as 1234.
        return new PongEvent
        {
            Id = ping.Id,
            Busy = inFlight?.Name,
            BusyMs = inFlight is { } call ? (long)call.Elapsed.TotalMilliseconds : null
        };
    }

    /// <summary>
    /// Set one property and answer with the full list, so the booth's panel never has to guess what
    /// the camera did to the other settings. The set's own error wins over the read-back's.
    /// </summary>
    private static DriverResult<IReadOnlyList<CameraProperty>> SetThenRead(ICameraDriver driver, string name, string value)
    {
        var set = driver.SetProperty(name, value);
        // A busy set is returned as Busy rather than Fail so the result still reports busy; the
        // read-back runs only after a successful set.
        if (set.IsBusy)
        {
            return DriverResult<IReadOnlyList<CameraProperty>>.Busy();
        }

        if (!set.IsOk)
        {
            return DriverResult<IReadOnlyList<CameraProperty>>.Fail(set.Code ?? "driverError", set.Message ?? "The camera refused");
        }

        // The read-back's own result, success or failure, is the answer.
        return driver.GetProperties();
    }

    /// <summary>
    /// Removal makes each stored id answer at most one event; a second event for the same shot gets
    /// null.
    /// </summary>
    private string? TakeCaptureId(string sessionId, int shotIndex) =>
        _captureIds.TryRemove((sessionId, shotIndex), out var id) ? id : null;

    private string? TakeBurstId(string sessionId) =>
        _burstIds.TryRemove(sessionId, out var id) ? id : null;

    private static string? TakeId(ConcurrentDictionary<string, string> ids, string sessionId) =>
        ids.TryRemove(sessionId, out var id) ? id : null;

    /// <summary>
    /// The generic error answer, carrying the command's id so the booth can match it.
    /// </summary>
    private static ErrorEvent Error(IpcCommand command, string code, string message) => new()
    {
        Id = command.Id,
        Code = code,
        Message = message
    };

    private static CaptureFailedEvent CaptureFailed(CaptureCommand capture, string code, bool retryable) => new()
    {
        Id = capture.Id,
        SessionId = capture.SessionId,
        ShotIndex = capture.ShotIndex,
        Code = code,
        Retryable = retryable
    };

    /// <summary>
    /// Burst failures reuse the capture failure event type, with no shot index set.
    /// </summary>
    private static CaptureFailedEvent BurstFailed(BurstCommand burst, string code, bool retryable) => new()
    {
        Id = burst.Id,
        SessionId = burst.SessionId,
        Code = code,
        Retryable = retryable
    };

    /// <summary>
    /// Used for both prepare and record failures, always naming the session.
    /// </summary>
    private static RecordFailedEvent RecordFailed(IpcCommand command, string sessionId, string code, bool retryable) => new()
    {
        Id = command.Id,
        SessionId = sessionId,
        Code = code,
        Retryable = retryable
    };
}
