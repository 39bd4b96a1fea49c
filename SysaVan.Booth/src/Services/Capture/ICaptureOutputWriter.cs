namespace SysaVan.Booth.Services.Capture;

/// <summary>Writes a session's takes and outputs into the watch folder (<see cref="CaptureOutputWriter"/>).</summary>
public interface ICaptureOutputWriter
{
    /// <summary>Opens the session's next take; throws while another take isn't rejected.</summary>
    Task<int> StartTakeAsync(CaptureOutputSession session, CancellationToken ct = default);

    /// <summary>Composes one output of a pending take from a stream; null when nothing was written.</summary>
    Task<string?> WriteAsync(CaptureOutputSession session, int take, string role, int? number,
        string extension, Func<Stream, CancellationToken, Task> write, CancellationToken ct = default);

    /// <summary>Composes one output of a pending take at a temp path; null when the write says there was nothing.</summary>
    Task<string?> WriteFileAsync(CaptureOutputSession session, int take, string role, int? number,
        string extension, Func<string, CancellationToken, Task<bool>> write, CancellationToken ct = default);

    /// <summary>Moves a staged frame into the session's folder as its numbered original.</summary>
    Task<string> KeepOriginalAsync(CaptureOutputSession session, int frame, string stagedPath, CancellationToken ct = default);

    /// <summary>Moves a burst's staged frames into the next <c>burst-NN</c> folder of the session.</summary>
    Task<IReadOnlyList<string>> KeepBurstAsync(CaptureOutputSession session,
        IReadOnlyList<string> stagedFrames, CancellationToken ct = default);

    /// <summary>Adds a kept original to a pending take's outputs.</summary>
    Task<string?> AddOriginalAsync(CaptureOutputSession session, int take, string keptPath,
        CancellationToken ct = default);

    /// <summary>Registers a pending take's outputs and moves them into the watch folder.</summary>
    Task<CaptureKeepResult> KeepAsync(CaptureOutputSession session, int take, CancellationToken ct = default);

    /// <summary>Drops a take that hasn't left the booth.</summary>
    Task RejectAsync(CaptureOutputSession session, int take, CancellationToken ct = default);

    /// <summary>Keeps the pending takes an interrupted run left in the event's watch folder; the count kept.</summary>
    Task<int> RecoverPendingAsync(string watchFolder, string eventId, CancellationToken ct = default);

    /// <summary>Writes the session's <c>session.json</c>; its path.</summary>
    Task<string> WriteSessionLogAsync(CaptureOutputSession session, Session.CaptureSessionLog log,
        CancellationToken ct = default);

    /// <summary>The session's log as read back, or null when there is none.</summary>
    Task<CaptureSessionRecord?> ReadSessionAsync(string watchFolder, string sessionId,
        CancellationToken ct = default);
}
