using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Services.Capture.Session;

namespace SysaVan.Booth.Services.Capture;

/// <summary>
/// Writes a capture's output under <c>originals\&lt;session&gt;</c> of the watch folder. Each
/// file is composed in its take's folder under a temp name the watcher ignores, then moved
/// to its own name once finished. Keeping a take registers each of its files and moves it
/// into the watch folder, and rejecting a take deletes the take's folder. The session's
/// <c>session.json</c> lists its takes and their outputs, and one gate serializes every
/// change to it.
/// </summary>
public sealed class CaptureOutputWriter : ICaptureOutputWriter, IDisposable
{
    /// <summary>The root folder of the originals in the watch folder: one folder per session, named after it.</summary>
    public const string OriginalsFolderName = "originals";

    public const string OutFolderName = "out";

    /// <summary>The session log, written beside the files.</summary>
    public const string SessionLogName = "session.json";

    /// <summary>The session.json format version.</summary>
    public const int SessionLogVersion = 11;

    /// <summary>The name prefix of composed output in progress, which the watcher ignores.</summary>
    internal const string TempPrefix = "_tmp-";

    private const int MaxSessionIdLength = 64;
    private const int SessionPrefixLength = 6;
    private const int MaxNumber = 99;

    private readonly ICaptureOutputRepository _outputs;
    private readonly TimeProvider _time;
    private readonly ILogger<CaptureOutputWriter> _log;
    private readonly Session.ICaptureSessionRepository? _sessions;
    private readonly SemaphoreSlim _sessionGate = new(1, 1);

    public CaptureOutputWriter(ICaptureOutputRepository outputs, TimeProvider time,
        ILogger<CaptureOutputWriter> log, Session.ICaptureSessionRepository? sessions = null)
    {
        _outputs = outputs;
        _time = time;
        _log = log;
        _sessions = sessions;
    }

    /// <summary>Disposes the single-writer gate.</summary>
    public void Dispose() => _sessionGate.Dispose();

    /// <inheritdoc/>
    public async Task<int> StartTakeAsync(CaptureOutputSession session, CancellationToken ct = default)
    {
        var folder = CreateOriginalsFolder(session);
        // The folder is created before the gate is taken, so a failed argument check doesn't hold
        // the gate.
        await _sessionGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var log = await ReadSessionLogAsync(folder, ct).ConfigureAwait(false) ?? NewSessionLog(session);
            var takes = log.Takes ?? Array.Empty<SessionTake>();
            // Any take that isn't rejected blocks a new one, so a kept take also ends the
            // session's takes; only a rejected take makes way for another.
            var open = takes.FirstOrDefault(t => t.Status != CaptureTakeStatus.Rejected);
            if (open is not null)
                throw new InvalidOperationException(
                    $"Take {open.Take} of session {session.SessionId} is {open.Status}; only a rejected take makes way for another");
            // Numbers are never reused. For example, with takes 1 and 2 rejected, the next take is
            // 3.
            var take = takes.Count == 0 ? 1 : takes.Max(t => t.Take) + 1;
            // Created before the log names it.
            Directory.CreateDirectory(session.TakeFolder(take));
            await SaveSessionLogAsync(folder, log with
            {
                Takes = takes.Append(new SessionTake(take, CaptureTakeStatus.Pending, Array.Empty<SessionOutput>())).ToList(),
            }, ct).ConfigureAwait(false);
            _log.LogInformation("Capture: take {Take} of session {SessionId} started", take, session.SessionId);
            return take;
        }
        finally
        {
            _sessionGate.Release();
        }
    }

    /// <inheritdoc/>
    public async Task<string?> WriteAsync(CaptureOutputSession session, int take, string role, int? number,
        string extension, Func<Stream, CancellationToken, Task> write, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(write);
        return await WriteFileAsync(session, take, role, number, extension,
            async (tmpPath, token) =>
            {
                // No other process may open the temp file while it is being written.
                await using var file = new FileStream(tmpPath, FileMode.Create, FileAccess.Write,
                    FileShare.None, bufferSize: 81920, useAsync: true);
                await write(file, token).ConfigureAwait(false);
                await file.FlushAsync(token).ConfigureAwait(false);
                return true;
            }, ct).ConfigureAwait(false);
    }

    /// <inheritdoc/>
    public Task<string?> WriteFileAsync(CaptureOutputSession session, int take, string role, int? number,
        string extension, Func<string, CancellationToken, Task<bool>> write, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(write);
        var name = FileName(session, role, number, extension, _time.LocalTimeZone);
        return ComposeAsync(session, take, role, name, write, ct);
    }

    /// <inheritdoc/>
    public Task<string> KeepOriginalAsync(CaptureOutputSession session, int frame, string stagedPath, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(stagedPath);
        ct.ThrowIfCancellationRequested();
        // The extension is lowercased here before FileName checks it against the supported list.
        var extension = Path.GetExtension(stagedPath).ToLowerInvariant();
        var name = FileName(session, "original", frame, extension, _time.LocalTimeZone);
        var folder = CreateOriginalsFolder(session);
        var path = Path.Combine(folder, name);
        // Move refuses an existing destination, so a kept frame is never replaced.
        File.Move(stagedPath, path, overwrite: false);
        return Task.FromResult(path);
    }

    /// <inheritdoc/>
    public Task<IReadOnlyList<string>> KeepBurstAsync(CaptureOutputSession session,
        IReadOnlyList<string> stagedFrames, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(stagedFrames);
        if (stagedFrames.Count == 0 || stagedFrames.Any(string.IsNullOrEmpty))
            throw new ArgumentException("A burst has at least one frame, each with a path.", nameof(stagedFrames));
        ct.ThrowIfCancellationRequested();

        var folder = CreateOriginalsFolder(session);
        // Picks the first free burst number. For example, with burst-01 and burst-02 present, this
        // burst goes to burst-03. Past 99 the name simply grows to three digits.
        var number = 1;
        while (Directory.Exists(Path.Combine(folder, BurstFolderName(number))))
            number++;
        var burstFolder = Directory.CreateDirectory(Path.Combine(folder, BurstFolderName(number))).FullName;
        var kept = new List<string>(stagedFrames.Count);
        foreach (var staged in stagedFrames)
        {
            var target = Path.Combine(burstFolder, Path.GetFileName(staged));
            // A move that fails throws, and frames moved before it stay in the burst folder.
            File.Move(staged, target, overwrite: false);
            kept.Add(target);
        }
        _log.LogInformation("Capture: burst of {Frames} frames kept in {Folder}", kept.Count, burstFolder);
        return Task.FromResult<IReadOnlyList<string>>(kept);
    }

    /// <inheritdoc/>
    public async Task<string?> AddOriginalAsync(CaptureOutputSession session, int take, string keptPath,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(keptPath);
        var originalsFolder = CreateOriginalsFolder(session);
        var name = Path.GetFileName(keptPath);
        // The kept frame must sit directly in the session folder. Frames in a burst-NN subfolder,
        // or anywhere else, are refused, as are extensions the watcher doesn't pick up.
        if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(keptPath)),
                Path.TrimEndingDirectorySeparator(originalsFolder), StringComparison.OrdinalIgnoreCase)
            || !LocalMediaKey.LocalMediaKeyComputer.SupportedExtensions.Contains(Path.GetExtension(name)))
            throw new ArgumentException($"{keptPath} isn't a frame session {session.SessionId} kept", nameof(keptPath));

        return await ComposeAsync(session, take, "original", name,
            (tmpPath, token) =>
            {
                // Overwrites a temp file left by an earlier attempt at the same name.
                File.Copy(keptPath, tmpPath, overwrite: true);
                return Task.FromResult(true);
            }, ct).ConfigureAwait(false);
    }

    /// <inheritdoc/>
    public async Task<CaptureKeepResult> KeepAsync(CaptureOutputSession session, int take, CancellationToken ct = default)
    {
        var folder = RequireSessionFolder(session);
        await _sessionGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var file = await ReadSessionLogAsync(folder, ct).ConfigureAwait(false)
                ?? throw new InvalidOperationException($"Session {session.SessionId} has no session.json");
            var (inRoot, complete) = await KeepLockedAsync(session, file, take, ct).ConfigureAwait(false);
            return new CaptureKeepResult(inRoot, complete);
        }
        finally
        {
            _sessionGate.Release();
        }
    }

    /// <inheritdoc/>
    public async Task RejectAsync(CaptureOutputSession session, int take, CancellationToken ct = default)
    {
        var folder = RequireSessionFolder(session);
        await _sessionGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var file = await ReadSessionLogAsync(folder, ct).ConfigureAwait(false)
                ?? throw new InvalidOperationException($"Session {session.SessionId} has no session.json");
            var target = FindTake(file, take)
                ?? throw new InvalidOperationException($"Session {session.SessionId} has no take {take}");
            if (target.Status == CaptureTakeStatus.Kept)
                throw new InvalidOperationException(
                    $"Take {take} of session {session.SessionId} is kept; its files have left the booth");
            if (target.Status == CaptureTakeStatus.Pending)
            {
                // A pending take with files already in the watch folder is partway through a keep.
                // Rejecting it now would delete the rest while the moved files stay registered.
                if (AnyMovedIn(session, take, target.Outputs ?? Array.Empty<SessionOutput>()))
                    throw new InvalidOperationException(
                        $"Take {take} of session {session.SessionId} is being kept; some of its files have left the booth");
                // The log is saved as rejected before the folder is deleted. After a crash in
                // between, the restart sees a rejected take and deletes its folder.
                await SaveSessionLogAsync(folder, WithTake(file, target with { Status = CaptureTakeStatus.Rejected }), ct)
                    .ConfigureAwait(false);
                _log.LogInformation("Capture: take {Take} of session {SessionId} rejected", take, session.SessionId);
            }
            // This also runs for a take that is already rejected, so a repeated reject retries a
            // folder deletion that failed before.
            DeleteTakeFolder(session, take);
        }
        finally
        {
            _sessionGate.Release();
        }
    }

    /// <inheritdoc/>
    public async Task<int> RecoverPendingAsync(string watchFolder, string eventId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(watchFolder);
        ArgumentException.ThrowIfNullOrEmpty(eventId);

        // A crash leaves its open session active: those are closed first.
        await CloseLeftoverSessionsAsync(eventId, _time.GetUtcNow(), ct).ConfigureAwait(false);

        var originals = Path.Combine(watchFolder, OriginalsFolderName);
        if (!Directory.Exists(originals))
            return 0;
        List<string> folders;
        try
        {
            folders = Directory.EnumerateDirectories(originals).ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log.LogWarning(e, "Capture: couldn't list {Folder} to recover takes", originals);
            return 0;
        }

        var kept = 0;
        foreach (var folder in folders)
        {
            ct.ThrowIfCancellationRequested();
            var sessionId = Path.GetFileName(folder);
            // Folders whose names can't be session ids, and folders without a log, are skipped
            // without taking the gate.
            if (!IsValidSessionId(sessionId) || !File.Exists(Path.Combine(folder, SessionLogName)))
                continue;
            // The gate is held per session folder and released in the finally block, including on
            // every continue.
            await _sessionGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var log = await ReadSessionLogAsync(folder, ct).ConfigureAwait(false);
                var takes = log?.Takes ?? Array.Empty<SessionTake>();
                // A log with no takes has nothing to recover.
                if (log is null || takes.Count == 0)
                    continue;
                if (string.IsNullOrEmpty(log.EventId))
                {
                    _log.LogWarning("Capture: {SessionLog} of session {SessionId} names no event; its takes stay where they are", SessionLogName, sessionId);
                    continue;
                }
                // Sessions of another event are left as they are. They are only recovered when
                // that event's booth starts.
                if (!string.Equals(log.EventId, eventId, StringComparison.Ordinal))
                {
                    _log.LogInformation("Capture: session {SessionId} is event {OtherEventId}'s, not {EventId}'s; its takes stay where they are",
                        sessionId, log.EventId, eventId);
                    continue;
                }
                // A session with pending takes gets the mode its log names before they're kept.
                if (takes.Any(t => t.Status == CaptureTakeStatus.Pending))
                    SetLoggedMode(sessionId, log.Mode);
                var session = new CaptureOutputSession(log.EventId, sessionId, watchFolder, log.StartedAt);
                foreach (var take in takes)
                    switch (take.Status)
                    {
                        case CaptureTakeStatus.Pending:
                            // Re-read for each pending take, because KeepLockedAsync saves the
                            // log. Passing the earlier copy would write back a stale list and undo
                            // the previous take's Kept status.
                            log = await ReadSessionLogAsync(folder, ct).ConfigureAwait(false) ?? log;
                            var (_, complete) =
                                await KeepLockedAsync(session, log, take.Take, ct).ConfigureAwait(false);
                            if (complete) kept++;
                            break;
                        case CaptureTakeStatus.Rejected:
                            // Rejected takes whose folder deletion failed before get another
                            // attempt here. Kept takes need nothing.
                            DeleteTakeFolder(session, take.Take);
                            break;
                    }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
            {
                _log.LogWarning(e, "Capture: couldn't recover the takes of session {SessionId}", sessionId);
            }
            finally
            {
                _sessionGate.Release();
            }
        }
        if (kept > 0)
            _log.LogInformation("Capture: kept {Count} pending take(s) found in {Folder} after a restart", kept, originals);
        return kept;
    }

    /// <inheritdoc/>
    public async Task<string> WriteSessionLogAsync(CaptureOutputSession session, CaptureSessionLog log,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(log);
        var folder = CreateOriginalsFolder(session);
        await _sessionGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The takes already logged carry over.
            var existing = await ReadSessionLogAsync(folder, ct).ConfigureAwait(false);
            var file = new SessionLogFile(
                SessionLogVersion,
                session.SessionId,
                session.EventId,
                log.Mode,
                session.StartedAt,
                log.FinishedAt,
                log.CameraModel,
                // The config's studio and AI consent stay off the log.
                log.Config is null
                    ? null
                    : JsonSerializer.SerializeToElement(log.Config with { Studio = null, AiConsent = null }, _sessionLogJson),
                // The takes are the register's, which the import — not a studio log — decides.
                log.Shots,
                existing?.Takes ?? Array.Empty<SessionTake>(),
                log.Studio,
                log.Steps,
                log.Look,
                AiStyle: log.AiStyle,
                Choices: log.Choices,
                Taps: log.Choices is null
                    ? null
                    : [.. (log.Taps ?? Array.Empty<Flow.CaptureChoiceTap>()).Select(SessionTap.Of)],
                Clip: log.Clip,
                AiConsent: log.AiConsent);
            return await SaveSessionLogAsync(folder, file, ct).ConfigureAwait(false);
        }
        finally
        {
            _sessionGate.Release();
        }
    }

    /// <inheritdoc/>
    public async Task<CaptureSessionRecord?> ReadSessionAsync(string watchFolder, string sessionId,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(watchFolder);
        // An id that can't name a folder has no session here.
        if (!IsValidSessionId(sessionId))
            return null;
        // Only the id is checked here. A folder without a session.json reads as null.
        var folder = Path.Combine(watchFolder, OriginalsFolderName, sessionId);
        var file = await ReadSessionLogAsync(folder, ct).ConfigureAwait(false);
        return file is null
            ? null
            : new CaptureSessionRecord(folder,
                [.. (file.Shots ?? Array.Empty<CaptureShotTiming>()).OrderBy(shot => shot.Shot)],
                file.FinishedAt, file.Steps ?? Array.Empty<CaptureStepEntry>(), file.Look, file.StartButton, file.AiStyle,
                file.Choices);
    }

    /// <summary>
    /// The output's file name: <c>PS_</c>, the session's start as local date and time, the
    /// first six characters of the session, a role, an optional numbered suffix
    /// (<c>-01</c>–<c>-99</c>) and the format's lowercase extension.
    /// </summary>
    /// <exception cref="ArgumentException">A bad role or extension, or a session id that can't be a folder name.</exception>
    /// <exception cref="ArgumentOutOfRangeException">A number outside 01–99.</exception>
    internal static string FileName(CaptureOutputSession session, string role, int? number, string extension,
        TimeZoneInfo localZone)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentException.ThrowIfNullOrEmpty(session.EventId);
        if (!IsValidSessionId(session.SessionId))
            throw new ArgumentException($"Session id '{session.SessionId}' can't name a folder", nameof(session));
        if (!CaptureKinds.IsValid(role))
            throw new ArgumentException($"'{role}' isn't a capture kind the cloud accepts", nameof(role));
        // A null number passes this check and gives a name without a suffix.
        if (number is < 1 or > MaxNumber)
            throw new ArgumentOutOfRangeException(nameof(number), number, $"An output's number runs from 1 to {MaxNumber}");
        if (string.IsNullOrEmpty(extension) || extension[0] != '.'
            || !LocalMediaKey.LocalMediaKeyComputer.SupportedExtensions.Contains(extension))
            throw new ArgumentException($"The watcher never picks up '{extension}' files", nameof(extension));

        // The session's start is converted to the booth's local zone, so names sort by the local
        // time shown on the booth.
        var when = TimeZoneInfo.ConvertTime(session.StartedAt, localZone)
            .ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        // For example, session id "abc123xyz" gives the prefix "abc123", and number 7 gives the
        // suffix "-07".
        var prefix = session.SessionId.Length <= SessionPrefixLength
            ? session.SessionId
            : session.SessionId[..SessionPrefixLength];
        var suffix = number is { } n ? "-" + n.ToString("D2", CultureInfo.InvariantCulture) : string.Empty;
        return $"PS_{when}_{prefix}_{role}{suffix}{extension.ToLowerInvariant()}";
    }

    /// <summary>
    /// A session id names a folder, so it stays short and ASCII: letters, digits, <c>-</c>
    /// and <c>_</c> only — no path dots, separators or drive colons.
    /// </summary>
    internal static bool IsValidSessionId(string? sessionId) =>
        !string.IsNullOrEmpty(sessionId) && sessionId.Length <= MaxSessionIdLength
        && sessionId.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    /// <summary>
    /// Composes one named output of a pending take into the take's folder and records it in
    /// the log; null when the write finds nothing to write. A failed write leaves no file behind.
    /// </summary>
    private async Task<string?> ComposeAsync(CaptureOutputSession session, int take, string role, string name,
        Func<string, CancellationToken, Task<bool>> write, CancellationToken ct)
    {
        var folder = CreateOriginalsFolder(session);
        await RequirePendingAsync(session, folder, take, ct).ConfigureAwait(false);
        var takeFolder = Directory.CreateDirectory(session.TakeFolder(take)).FullName;
        var target = Path.Combine(takeFolder, name);
        var tmpPath = Path.Combine(takeFolder, TempPrefix + name);
        // Checked before writing, so no work is spent on a name that already exists. The final
        // move refuses the name again in case it appears in the meantime.
        if (File.Exists(target))
            throw new IOException($"{name} is already in take {take}; an output is never replaced");
        try
        {
            // The write stays outside the gate, with the take re-checked once it returns.
            if (!await write(tmpPath, ct).ConfigureAwait(false))
            {
                TryDelete(tmpPath);
                _log.LogInformation("Capture: no {Role} for take {Take} of session {SessionId}", role, take, session.SessionId);
                return null;
            }
            // The temp file takes its own name only after a complete write and flush. The watcher
            // never sees a partial file under the real name.
            File.Move(tmpPath, target, overwrite: false);
        }
        catch
        {
            TryDelete(tmpPath);
            throw;
        }
        // Recorded under the gate and under a re-read log, so a concurrent change to the log is never lost.
        await _sessionGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var file = await ReadSessionLogAsync(folder, ct).ConfigureAwait(false);
            var owner = file is null ? null : FindTake(file, take);
            // The take may have been rejected or kept while the write ran. The composed file is
            // removed so that no unlisted output is left in the take folder.
            if (file is null || owner is null || owner.Status != CaptureTakeStatus.Pending)
            {
                TryDelete(target);
                throw new InvalidOperationException($"Take {take} of session {session.SessionId} isn't pending any more");
            }
            await SaveSessionLogAsync(folder, WithTake(file, owner with
            {
                Outputs = owner.Outputs is null
                    ? new[] { new SessionOutput(role, name) }
                    : owner.Outputs.Append(new SessionOutput(role, name)).ToList(),
            }), ct).ConfigureAwait(false);
        }
        finally
        {
            _sessionGate.Release();
        }
        _log.LogInformation("Capture: composed {Role} {Name} for take {Take} of session {SessionId}",
            role, name, take, session.SessionId);
        return target;
    }

    /// <summary>Throws unless <paramref name="take"/> is pending in the session's log.</summary>
    private async Task RequirePendingAsync(CaptureOutputSession session, string folder, int take, CancellationToken ct)
    {
        await _sessionGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var file = await ReadSessionLogAsync(folder, ct).ConfigureAwait(false);
            if (file is null || FindTake(file, take) is not { } t)
                throw new InvalidOperationException($"Session {session.SessionId} has no take {take}");
            if (t.Status != CaptureTakeStatus.Pending)
                throw new InvalidOperationException($"Take {take} of session {session.SessionId} is {t.Status}; only a pending take gets outputs");
        }
        finally
        {
            _sessionGate.Release();
        }
    }

    /// <summary>
    /// Moves a pending take's files into the watch folder and marks the take kept in the log.
    /// <c>complete</c> is false when a file couldn't move: the take stays pending, the files
    /// that already made it stay where they are, and the next keep or the restart moves the
    /// rest. A kept take only lists its files in the watch folder; a rejected one keeps nothing.
    /// </summary>
    private async Task<(IReadOnlyList<string> InRoot, bool Complete)> KeepLockedAsync(
        CaptureOutputSession session, SessionLogFile file, int take, CancellationToken ct)
    {
        var found = FindTake(file, take)
                    ?? throw new InvalidOperationException($"Session {session.SessionId} has no take {take}");
        var outputs = found.Outputs ?? Array.Empty<SessionOutput>();
        switch (found.Status)
        {
            case CaptureTakeStatus.Kept:
                // A kept take reports only the outputs still present in the watch folder, and
                // always counts as complete.
                return (outputs
                        .Where(IsOutputName)
                        .Select(o => Path.Combine(session.WatchFolder, o.File))
                        .Where(File.Exists)
                        .ToList(),
                    true);
            case CaptureTakeStatus.Rejected:
                _log.LogWarning("Capture: take {Take} of session {SessionId} was rejected; nothing of it is kept",
                    take, session.SessionId);
                // A rejected take is reported as incomplete with no files, so the caller never
                // treats it as kept.
                return (Array.Empty<string>(), false);
        }

        var inRoot = new List<string>();
        var complete = true;
        foreach (var output in outputs)
        {
            ct.ThrowIfCancellationRequested();
            switch (MoveIn(session, take, output))
            {
                case MoveOutcome.InRoot:
                    inRoot.Add(Path.Combine(session.WatchFolder, output.File));
                    break;
                case MoveOutcome.Waiting:
                    complete = false;
                    break;
            }
        }
        // An incomplete keep doesn't save the log, so the take stays pending and the next keep or
        // the restart tries the unmoved outputs again.
        if (!complete)
        {
            _log.LogWarning("Capture: take {Take} of session {SessionId} stays pending; the next Keep or the restart moves the rest",
                take, session.SessionId);
            return (inRoot, complete);
        }
        await SaveSessionLogAsync(session.OriginalsFolder, WithTake(file, found with { Status = CaptureTakeStatus.Kept }), ct)
            .ConfigureAwait(false);
        _log.LogInformation("Capture: kept take {Take} of session {SessionId}: {Count} output(s) in the watch folder",
            take, session.SessionId, inRoot.Count);
        return (inRoot, complete);
    }

    /// <summary>
    /// Registers one file and moves it out of its take's folder: first to a temp name the
    /// watcher ignores, then to its own name in the watch folder — the destination refuses
    /// an existing file, so an output is never replaced. An output with no file behind it is
    /// reported gone.
    /// </summary>
    private MoveOutcome MoveIn(CaptureOutputSession session, int take, SessionOutput output)
    {
        if (!IsOutputName(output))
        {
            _log.LogWarning("Capture: take {Take} of session {SessionId} lists an output it can't move ({Role} {File})",
                take, session.SessionId, output.Role, output.File);
            return MoveOutcome.Gone;
        }
        var inside = Path.Combine(session.TakeFolder(take), output.File);
        var temp = Path.Combine(session.WatchFolder, TempPrefix + output.File);
        var landing = Path.Combine(session.WatchFolder, output.File);
        try
        {
            var hasInside = File.Exists(inside);
            var hasTemp = File.Exists(temp);
            // A file already in the watch folder counts as moved in only when no copy is left in
            // the take folder or under the temp name. Otherwise another file holds the name and
            // the keep waits.
            if (File.Exists(landing))
            {
                // Already moved in by an earlier keep.
                if (!hasInside && !hasTemp)
                    return MoveOutcome.InRoot;
                _log.LogWarning("Capture: {Name} is already in the watch folder and an output is never replaced; take {Take} of session {SessionId} keeps it back",
                    output.File, take, session.SessionId);
                return MoveOutcome.Waiting;
            }
            if (!hasInside && !hasTemp)
            {
                _log.LogWarning("Capture: {Name} of take {Take} of session {SessionId} is gone; nothing to move",
                    output.File, take, session.SessionId);
                return MoveOutcome.Gone;
            }
            // Registered before the file lands under its own name.
            _outputs.Register(landing, output.Role, session.SessionId, session.EventId, _time.GetUtcNow());
            if (hasInside)
                File.Move(inside, temp, overwrite: true);
            // This move refuses an existing file. It is the step that guarantees an output in the
            // watch folder is never replaced.
            File.Move(temp, landing, overwrite: false);
            _log.LogInformation("Capture: {Role} {Name} of session {SessionId} is in the watch folder",
                output.Role, output.File, session.SessionId);
            return MoveOutcome.InRoot;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or DbException)
        {
            _log.LogWarning(e, "Capture: couldn't move {Name} of take {Take} of session {SessionId} into the watch folder",
                output.File, take, session.SessionId);
            return MoveOutcome.Waiting;
        }
    }

    /// <summary>
    /// Whether any of a take's outputs left their take folder for the watch folder. A file
    /// that is gone everywhere doesn't count.
    /// </summary>
    private static bool AnyMovedIn(CaptureOutputSession session, int take, IReadOnlyList<SessionOutput> outputs) =>
        outputs.Where(IsOutputName).Any(o =>
            !File.Exists(Path.Combine(session.TakeFolder(take), o.File))
            && (File.Exists(Path.Combine(session.WatchFolder, o.File))
                || File.Exists(Path.Combine(session.WatchFolder, TempPrefix + o.File))));

    /// <summary>
    /// A safe name of an output to move: not empty, a bare file name with no path, not
    /// carrying the temp prefix, and of a valid capture kind.
    /// </summary>
    private static bool IsOutputName(SessionOutput output) =>
        !string.IsNullOrEmpty(output.File)
        && string.Equals(Path.GetFileName(output.File), output.File, StringComparison.Ordinal)
        && !output.File.StartsWith(TempPrefix, StringComparison.Ordinal)
        && CaptureKinds.IsValid(output.Role);

    /// <summary>Throws when the session's watch folder is missing.</summary>
    private static void RequireWatchFolder(CaptureOutputSession session)
    {
        if (!Directory.Exists(session.WatchFolder))
            throw new DirectoryNotFoundException($"The watch folder {session.WatchFolder} is missing");
    }

    /// <summary>The session's <c>originals\&lt;session&gt;</c> folder, after checking the session and its watch folder.</summary>
    private static string RequireSessionFolder(CaptureOutputSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentException.ThrowIfNullOrEmpty(session.EventId);
        if (!IsValidSessionId(session.SessionId))
            throw new ArgumentException($"Session id '{session.SessionId}' can't name a folder", nameof(session));
        RequireWatchFolder(session);
        return session.OriginalsFolder;
    }

    /// <summary>The session's folder, created when missing.</summary>
    private static string CreateOriginalsFolder(CaptureOutputSession session) =>
        Directory.CreateDirectory(RequireSessionFolder(session)).FullName;

    private static string BurstFolderName(int number) =>
        "burst-" + number.ToString("D2", CultureInfo.InvariantCulture);

    private void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log.LogWarning(e, "Capture: couldn't remove {Path}", path);
        }
    }

    /// <summary>Deletes a take's folder with whatever it still holds; a failure is logged, not thrown.</summary>
    private void DeleteTakeFolder(CaptureOutputSession session, int take)
    {
        var folder = session.TakeFolder(take);
        try
        {
            if (Directory.Exists(folder))
                Directory.Delete(folder, recursive: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log.LogWarning(e, "Capture: couldn't delete rejected take {Take} of session {SessionId}", take, session.SessionId);
        }
    }

    /// <summary>Sets the session's mode from its log, when the log names a known take mode.</summary>
    private void SetLoggedMode(string sessionId, string? mode)
    {
        // An unknown or missing mode is ignored rather than written to the session.
        if (_sessions is null || mode is null || !Studio.StudioTakeModes.All.Contains(mode, StringComparer.Ordinal))
            return;
        try
        {
            _sessions.SetMode(sessionId, mode);
        }
        catch (DbException e)
        {
            _log.LogWarning(e, "Capture: couldn't set session {SessionId}'s mode ({Mode}) from its {SessionLog}; its take is kept anyway",
                sessionId, mode, SessionLogName);
        }
    }

    /// <summary>Closes the sessions a crash left active as cancelled.</summary>
    private async Task CloseLeftoverSessionsAsync(string eventId, DateTimeOffset began, CancellationToken ct)
    {
        if (_sessions is null)
            return;
        IReadOnlyList<Session.ActiveCaptureSession> leftovers;
        try
        {
            leftovers = _sessions.ListActive(began);
        }
        catch (DbException e)
        {
            _log.LogWarning(e, "Capture: couldn't list the sessions a crash left active");
            return;
        }

        foreach (var leftover in leftovers)
        {
            // Only this event's sessions count their photos from their logs; the others close with 0.
            var total = string.Equals(leftover.EventId, eventId, StringComparison.Ordinal)
                ? await LoggedShotsAsync(leftover, ct).ConfigureAwait(false) : 0;
            try
            {
                // The recovery's start time is used as the moment the session closed.
                if (_sessions.CancelActive(leftover.SessionId, total, began))
                    _log.LogInformation("Capture: closed session {SessionId} of event {EventId}, which a crash left active, as cancelled with {Shots} photo(s)",
                        leftover.SessionId, leftover.EventId, total);
            }
            catch (DbException e)
            {
                _log.LogWarning(e, "Capture: couldn't close session {SessionId}, which a crash left active", leftover.SessionId);
            }
        }
    }

    /// <summary>The photos the session says it shot, read off its own log; 0 when it can't be read.</summary>
    private async Task<int> LoggedShotsAsync(Session.ActiveCaptureSession session, CancellationToken ct)
    {
        try
        {
            return (await ReadSessionLogAsync(session.OriginalsFolder, ct).ConfigureAwait(false))?.Shots?.Count ?? 0;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            _log.LogWarning(e, "Capture: couldn't read the {SessionLog} of session {SessionId}; it closes with 0 photos",
                SessionLogName, session.SessionId);
            return 0;
        }
    }

    // The session log's JSON: camel case, indented, enums as camel-case strings, with the
    // optional parts left out as SkipUnsetLogParts decides.
    private static readonly JsonSerializerOptions _sessionLogJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
        TypeInfoResolver = new DefaultJsonTypeInfoResolver
        {
            Modifiers = { SkipUnsetLogParts },
        },
    };

    private static void SkipUnsetLogParts(JsonTypeInfo info)
    {
        if (info.Type == typeof(Studio.StudioChoiceSets))
        {
            // Null choice sets stay off the log.
            foreach (var property in info.Properties)
                property.ShouldSerialize = (_, value) => value is not null;
            return;
        }
        if (info.Type != typeof(SessionLogFile))
            return;
        foreach (var property in info.Properties)
            switch (property.Name)
            {
                case "startButton":
                    // startButton is written only when there are no choice sets, so a log carries
                    // one or the other.
                    property.ShouldSerialize = (file, _) => ((SessionLogFile)file).Choices is null;
                    break;
                // These parts are left out when null, so logs without them keep the shorter form.
                case "choices" or "taps" or "clip" or "aiConsent":
                    property.ShouldSerialize = (_, value) => value is not null;
                    break;
            }
    }

    /// <summary>
    /// The session's log as written to <c>session.json</c>: the session, its shots and steps,
    /// its takes with their outputs, and what the shooter chose and tapped.
    /// </summary>
    internal sealed record SessionLogFile(
        int Version,
        string SessionId,
        string EventId,
        string? Mode,
        DateTimeOffset StartedAt,
        DateTimeOffset? FinishedAt,
        string? CameraModel,
        JsonElement? Config,
        IReadOnlyList<CaptureShotTiming>? Shots,
        IReadOnlyList<SessionTake>? Takes,
        CaptureStudioSnapshot? Studio,
        IReadOnlyList<CaptureStepEntry>? Steps,
        string? Look,
        CaptureStartButton? StartButton = null,
        string? AiStyle = null,
        Studio.StudioChoiceSets? Choices = null,
        IReadOnlyList<SessionTap>? Taps = null,
        CaptureClipLog? Clip = null,
        AiConsentRecord? AiConsent = null);

    /// <summary>
    /// One screen tap of the session (SessionLogFile.Taps): a choose screen is logged as
    /// "choose" with its name as Id; any other screen by its name with no Id.
    /// </summary>
    internal sealed record SessionTap(
        string Screen,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Id,
        string Element,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Item)
    {
        public static SessionTap Of(Flow.CaptureChoiceTap tap) => tap.Screen.IsChoose
            ? new SessionTap("choose", tap.Screen.Name, tap.Element, tap.Item)
            : new SessionTap(tap.Screen.Name, null, tap.Element, tap.Item);
    }

    /// <summary>
    /// One take of a session, with the outputs composed under it: <see cref="CaptureTakeStatus.Pending"/>
    /// until a keep moves them or a reject clears them.
    /// </summary>
    internal sealed record SessionTake(int Take, CaptureTakeStatus Status, IReadOnlyList<SessionOutput>? Outputs);

    /// <summary>One output of a take: its role (<see cref="CaptureKinds"/>) and file name.</summary>
    internal sealed record SessionOutput(string Role, string File);

    private enum MoveOutcome
    {
        /// <summary>The output now sits in the watch folder, with its record.</summary>
        InRoot,

        /// <summary>Nothing of the output is left to move — gone from the take's folder and the watch folder alike.</summary>
        Gone,

        /// <summary>The file is in the way: something else holds the name, or the move failed; the take's keep waits.</summary>
        Waiting,
    }

    private static SessionTake? FindTake(SessionLogFile file, int take) =>
        (file.Takes ?? Array.Empty<SessionTake>()).FirstOrDefault(t => t.Take == take);

    /// <summary>
    /// Only the entry with the matching take number is replaced. An unknown number leaves the list
    /// unchanged.
    /// </summary>
    private static SessionLogFile WithTake(SessionLogFile file, SessionTake updated) => file with
    {
        Takes = (file.Takes ?? Array.Empty<SessionTake>())
            .Select(t => t.Take == updated.Take ? updated : t)
            .ToList(),
    };

    /// <summary>
    /// A first take on a session without a log starts a log carrying just the session's identity.
    /// </summary>
    private static SessionLogFile NewSessionLog(CaptureOutputSession session) => new(SessionLogVersion,
        session.SessionId, session.EventId,
        Mode: null, session.StartedAt, FinishedAt: null, CameraModel: null, Config: null,
        Array.Empty<CaptureShotTiming>(), Array.Empty<SessionTake>(), Studio: null, Steps: null, Look: null);

    private static async Task<SessionLogFile?> ReadSessionLogAsync(string folder, CancellationToken ct)
    {
        var path = Path.Combine(folder, SessionLogName);
        if (!File.Exists(path))
            return null;
        // A file holding JSON null is treated as unreadable rather than as a missing log.
        return JsonSerializer.Deserialize<SessionLogFile>(await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false), _sessionLogJson)
               ?? throw new JsonException($"{path} holds no session");
    }

    private static async Task<string> SaveSessionLogAsync(string folder, SessionLogFile file, CancellationToken ct)
    {
        var path = Path.Combine(folder, SessionLogName);
        // Every save stamps the current version, so a log read in an older format is written back
        // in the current one.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(file with { Version = SessionLogVersion }, _sessionLogJson);
        // Written atomically, so a crash never leaves a half-written session.json for the next
        // read to fail on.
        await AtomicFile.WriteAllBytesAsync(path, bytes, ct).ConfigureAwait(false);
        return path;
    }
}
