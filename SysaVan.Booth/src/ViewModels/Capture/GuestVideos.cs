using System.IO;
using Microsoft.Extensions.Logging;

namespace SysaVan.Booth.ViewModels.Capture;

/// <summary>
/// The private copies a guest screen plays its media from, so playback holds its own file handle
/// and not the original's.
/// </summary>
/// <remarks>
/// Each viewer gets its own folder, deleted with it; folders an earlier session left behind are
/// swept in the background once they are older than <see cref="Leftover"/>.
/// </remarks>
public sealed class GuestVideos : IDisposable
{
    /// <summary>How old a viewer folder has to be for the sweep to remove it.</summary>
    public static readonly TimeSpan Leftover = TimeSpan.FromDays(1);

    /// <summary>The previews directory every viewer's own folder lives in.</summary>
    private static readonly string _previews = Path.Combine(Path.GetTempPath(), "SysaVan", "guest-previews");

    private readonly string _folder;
    private readonly ILogger _log;

    /// <summary>
    /// Each viewer gets a fresh random folder. The sweep runs off-thread with a one-day cutoff, so
    /// the new folder is far too recent to be removed.
    /// </summary>
    public GuestVideos(ILogger log) : this(Path.Combine(_previews, Guid.NewGuid().ToString("N")), log) =>
        Task.Run(() => SweepLeftovers(_previews, DateTime.UtcNow - Leftover, log));

    /// <summary>
    /// The copies by file name.
    /// </summary>
    private readonly Dictionary<string, Task<string?>> _copies =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The copies <see cref="KeepOnly"/> has released, awaiting their delete.
    /// </summary>
    private readonly List<Task<string?>> _dropped = [];

    /// <param name="folder">The viewer's own folder.</param>
    /// <remarks>No startup sweep here; the public constructor starts one.</remarks>
    internal GuestVideos(string folder, ILogger log)
    {
        _folder = folder;
        _log = log;
    }

    /// <summary>
    /// The viewer's own copy folder.
    /// </summary>
    internal string Folder => _folder;

    /// <summary>
    /// The file at <paramref name="path"/> readable without holding the original open — copied
    /// into the viewer's own folder on first sight.
    /// </summary>
    /// <remarks>
    /// Held for the copy's whole life, not just its first handoff, so a file reopened later reuses
    /// its copy; <see cref="KeepOnly"/> releases the ones no longer wanted.
    /// </remarks>
    public Task<string?> Load(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);

        string name = Path.GetFileName(path);
        // Copies are keyed by file name, ignoring case. Two paths with the same name in different
        // folders share one copy.
        if (!_copies.TryGetValue(name, out Task<string?>? copy))
        {
            // Off the calling thread, so a large copy doesn't stall it.
            copy = Task.Run(() => Copy(path));
            // The task is stored before it finishes, so a second Load of the same name reuses the
            // copy already underway instead of starting another.
            _copies[name] = copy;
        }

        return copy;
    }

    /// <summary>
    /// Releases every copy whose file isn't among <paramref name="paths"/>, and deletes the
    /// released copies that are no longer in use.
    /// </summary>
    public void KeepOnly(IEnumerable<string> paths)
    {
        // Only names are compared, matching how Load keys its copies.
        var live = paths.Select(Path.GetFileName).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
        var stale = _copies.Keys.Where(name => !live.Contains(name)).ToList();
        foreach (string name in stale)
        {
            // Released copies are not deleted straight away, because the copy may still be running
            // or the file may still be open for playback.
            _dropped.Add(_copies[name]);
            _copies.Remove(name);
        }

        // Deletes that fail stay in the list and are retried on the next KeepOnly.
        _dropped.RemoveAll(Deleted);
    }

    public void Dispose()
    {
        // The recursive folder delete below removes any copies still left. An IO or access failure
        // is logged at debug level and not rethrown.
        _copies.Clear();
        _dropped.Clear();

        try
        {
            if (Directory.Exists(_folder))
                Directory.Delete(_folder, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.LogDebug(ex, "Capture: couldn't remove the guest screen's copies in {Folder}", _folder);
        }
    }

    /// <summary>
    /// Removes every viewer folder last written before <paramref name="before"/>.
    /// </summary>
    /// <remarks>
    /// Swallows its own I/O failures, like <see cref="Dispose"/>: this runs in the background of a
    /// launch.
    /// </remarks>
    internal static void SweepLeftovers(string previews, DateTime before, ILogger log)
    {
        try
        {
            if (!Directory.Exists(previews))
                return;

            // Folders are judged by their own last-write time. A folder whose write time is newer
            // than the cutoff is kept.
            foreach (string folder in Directory.EnumerateDirectories(previews)
                         .Where(folder => Directory.GetLastWriteTimeUtc(folder) < before))
            {
                try
                {
                    Directory.Delete(folder, true);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    log.LogDebug(ex, "Capture: couldn't remove the guest screen's leftover copies in {Folder}", folder);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log.LogDebug(ex, "Capture: couldn't look for the guest screen's leftover copies in {Folder}", previews);
        }
    }

    /// <summary>
    /// Whether <paramref name="copy"/> has been deleted: a copy that failed or left no file
    /// counts as done — its empty folder goes with <see cref="Dispose"/>.
    /// </summary>
    private bool Deleted(Task<string?> copy)
    {
        // A copy still running is left for a later pass.
        if (!copy.IsCompleted)
            return false;

        // A failed copy, or one that returned null, has no file to delete, so it counts as done.
        if (!copy.IsCompletedSuccessfully || copy.Result is not { } dest)
            return true;

        try
        {
            File.Delete(dest);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Still open — the next KeepOnly or Dispose finishes this.
            _log.LogDebug(ex, "Capture: the guest screen's copy {Copy} is still in use", dest);
            return false;
        }
    }

    /// <summary>Copies the file into the viewer's own folder, or null when that fails.</summary>
    private string? Copy(string path)
    {
        try
        {
            // The folder is created on the first copy, so a viewer that never loads media leaves
            // nothing on disk.
            Directory.CreateDirectory(_folder);

            // A fresh name per copy, so a copy still in use never clashes with a newer one.
            string dest = Path.Combine(_folder, Guid.NewGuid().ToString("N") + Path.GetExtension(path));

            // Shared access on the source, so this read-only open never locks the original.
            using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // CreateNew throws if the name already exists rather than overwrite it. That failure
            // is caught below like any other.
            using var copy = new FileStream(dest, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
            source.CopyTo(copy);
            return dest;
        }
        catch (Exception ex)
        {
            // A failed copy makes Load's task yield null instead of faulting, so callers must
            // treat null as not playable.
            _log.LogWarning(ex, "Capture: the guest screen couldn't play {Path}", path);
            return null;
        }
    }
}
