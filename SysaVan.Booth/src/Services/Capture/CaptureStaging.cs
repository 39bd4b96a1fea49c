using Microsoft.Extensions.Logging;

namespace SysaVan.Booth.Services.Capture;

/// <summary>
/// The booth's capture staging folder: raw camera captures land here for a studio session
/// and are deleted once placed. Sweeping it clears the residue of a session cut short
/// (cancel, timeout, crash, power loss) so the folder returns to its normal state.
/// </summary>
public sealed class CaptureStaging
{
    private readonly ILogger<CaptureStaging> _log;

    public CaptureStaging(IAppPaths appPaths, ILogger<CaptureStaging> log)
        : this(FolderFor(appPaths), log) { }

    /// <summary>Test seam: the folder is handed over rather than derived from the app paths.</summary>
    internal CaptureStaging(string folder, ILogger<CaptureStaging> log)
    {
        ArgumentException.ThrowIfNullOrEmpty(folder);
        Folder = folder;
        _log = log;
    }

    public string Folder { get; }

    internal static string FolderFor(IAppPaths appPaths)
    {
        ArgumentNullException.ThrowIfNull(appPaths);
        return Path.Combine(appPaths.DataDirectory, "capture-staging");
    }

    /// <summary>
    /// Removes the residue of ONE session — its staged stills and its burst folder — and
    /// nothing else: the folder can already hold the next session's frame, which a session
    /// Stop or cancel must never take.
    /// </summary>
    public void ClearSession(string sessionId)
    {
        // An invalid id returns before any path is built from it, so a malformed id can never
        // reach Path.Combine or widen the match; a missing folder means nothing to clear.
        if (!CaptureOutputWriter.IsValidSessionId(sessionId) || !Directory.Exists(Folder)) return;
        int cleared = 0;
        try
        {
            // Only top-level files are matched here; stills of this session are told apart from
            // others by name alone.
            foreach (var path in Directory.EnumerateFiles(Folder))
                if (IsStillOf(sessionId, Path.GetFileNameWithoutExtension(path)) && TryDelete(path, () => File.Delete(path)))
                    cleared++;
            // The burst folder is named by the bare session id, so it is removed whole and counted
            // as one leftover.
            var burst = Path.Combine(Folder, sessionId);
            if (Directory.Exists(burst) && TryDelete(burst, () => Directory.Delete(burst, recursive: true)))
                cleared++;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // best effort: the next Sweep retries whatever is left
            _log.LogWarning(ex, "Capture: couldn't look in {Folder} for session {SessionId}'s leftovers", Folder, sessionId);
        }
        // Nothing is logged when there was nothing to clear, so a routine Stop leaves no noise.
        if (cleared > 0)
            _log.LogInformation("Capture: cleared {Count} staged leftover(s) of session {SessionId}", cleared, sessionId);
    }

    /// <summary>
    /// Clears every file and folder in staging regardless of session, so it is only for a moment
    /// when no session can be staging a frame.
    /// </summary>
    public void Sweep()
    {
        if (!Directory.Exists(Folder)) return;
        int cleared = 0;
        try
        {
            // Files and folders are counted one each; a folder's contents add nothing to the
            // count.
            foreach (var path in Directory.EnumerateFiles(Folder))
                cleared += TryDelete(path, () => File.Delete(path)) ? 1 : 0;
            foreach (var path in Directory.EnumerateDirectories(Folder))
                cleared += TryDelete(path, () => Directory.Delete(path, recursive: true)) ? 1 : 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // best effort: the next sweep retries, and an entry that survives stays harmless residue
            _log.LogWarning(ex, "Capture: couldn't sweep {Folder}", Folder);
        }
        if (cleared > 0)
            _log.LogInformation("Capture: swept {Count} old staged leftover(s) from {Folder}", cleared, Folder);
    }

    // A session's own leftovers: a `<sessionId>_<digits>` still. The `_` after the id and a
    // pure-digit tail pin it down against a neighbouring session that happens to share the prefix.
    private static bool IsStillOf(string sessionId, string name) =>
        name.Length > sessionId.Length + 1
        && name.StartsWith(sessionId, StringComparison.Ordinal)
        && name[sessionId.Length] == '_'
        && name.AsSpan(sessionId.Length + 1).ContainsAnyExceptInRange('0', '9') is false;

    /// <summary>
    /// A single entry that won't go is logged and skipped so the loop carries on with the rest;
    /// other exception types still propagate.
    /// </summary>
    private bool TryDelete(string path, Action delete)
    {
        try
        {
            delete();
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.LogWarning(ex, "Capture: couldn't delete the staged leftover {Path}; the next sweep tries again", path);
            return false;
        }
    }
}
