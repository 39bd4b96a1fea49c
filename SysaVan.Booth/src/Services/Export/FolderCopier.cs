using System.Globalization;
using System.IO;
using Microsoft.Extensions.Logging;

namespace SysaVan.Booth.Services.Export;

/// <summary>
/// The outcome of one <see cref="FolderCopier.PassAsync"/>: what went into the folder, what
/// was left for a later pass, what is wrong with it, and whether it has gone away.
/// </summary>
public sealed record FolderCopyPass(int Delivered, int Waiting, int Failed, bool FolderGone);

/// <summary>
/// Copies finished files into a folder the event nominated.
///
/// The engine behind it is the export's: <see cref="EventExporter.CopyWholeAsync"/>, the
/// <see cref="EventExporter._stillBeingSavedWithin"/> rule, and the same-name-with-a-different-size
/// rule. What it adds is a ledger per copy (<see cref="FolderCopyLedger"/>), so a file that was
/// delivered once is not asked about again.
/// </summary>
public sealed class FolderCopier
{
    internal const string WorkFolderName = ".sysavan-copying";

    private readonly TimeProvider _time;
    private readonly ILogger<FolderCopier> _log;

    public FolderCopier(TimeProvider time, ILogger<FolderCopier> log)
    {
        _time = time;
        _log = log;
    }

    /// <param name="watchFolder">
    /// The event's own photo folder: one cannot be its own copy, or photos would be copied to
    /// the folder they came from every time one lands in it.
    /// </param>
    public static string? WhyNot(string folder, string watchFolder, IEnumerable<FolderCopy> others)
    {
        ArgumentNullException.ThrowIfNull(others);

        if (string.IsNullOrWhiteSpace(folder) || !Path.IsPathFullyQualified(folder))
        {
            return "Pick a folder or a drive.";
        }

        var full = Full(folder);
        var watch = Full(watchFolder);

        if (IsSameOrInside(full, watch) || IsSameOrInside(watch, full))
        {
            // The inside check runs both ways on purpose: a copy folder below the event's
            // photos is copying to where the photos come from, one containing them is the
            // same mistake at a higher level.
            return "That's this event's own photos folder. Pick another one.";
        }

        // Compared after full-path and trailing-separator normalisation, ignoring case, so
        // "D:\Copy" and "d:\copy\" count as the same folder.
        return others.Any(c => string.Equals(Full(c.Folder), full, StringComparison.OrdinalIgnoreCase))
            ? "This event already copies to that folder."
            : null;
    }

    /// <summary>
    /// True when the two paths name the same folder, ignoring case and a trailing separator.
    /// </summary>
    public static bool IsSameFolder(string a, string b) =>
        string.Equals(Full(a), Full(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The ledger keys of the files of the given kinds: what a copy started now records as
    /// already copied.
    /// </summary>
    public static IEnumerable<string> LedgerKeysOf(IReadOnlyList<ExportFile> files, IReadOnlyCollection<ExportKind> kinds) =>
        files.Where(f => f.IsIn(kinds)).Select(f => f.Ledger);

    /// <summary>
    /// Copies the files of the copy's kinds that its ledger doesn't hold yet. A copy never
    /// deletes anything.
    /// </summary>
    public async Task<FolderCopyPass> PassAsync(
        FolderCopy copy, FolderCopyLedger ledger, IReadOnlyList<ExportFile> files,
        IProgress<int>? toGo, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(copy);
        ArgumentNullException.ThrowIfNull(ledger);
        ArgumentNullException.ThrowIfNull(files);

        var pending = files
            .Where(f => f.IsIn(copy.Kinds) && !ledger.Has(f.Ledger))
            .ToList();

        if (pending.Count == 0)
        {
            // Checked before the folder: with nothing pending, a missing folder is not reported as
            // gone.
            return new FolderCopyPass(0, 0, 0, FolderGone: false);
        }

        if (!Directory.Exists(copy.Folder))
        {
            // Nothing written: the next pass tries again.
            return new FolderCopyPass(0, pending.Count, 0, FolderGone: true);
        }

        var delivered = 0;
        var waiting = 0;
        var failed = 0;
        // A hidden scratch folder inside the copy folder: a file appears under its own name
        // only once it is whole.
        var work = Path.Combine(copy.Folder, WorkFolderName);

        try
        {
            for (var i = 0; i < pending.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                // Reports how many files remain including this one, so a five-file pass reports 5,
                // 4, 3, 2, 1.
                toGo?.Report(pending.Count - i);

                var file = pending[i];
                switch (await DeliverAsync(file.Source, copy.Folder, work, ct).ConfigureAwait(false))
                {
                    case Delivery.Delivered:
                        // Even when the bytes were already there: the ledger exists so the
                        // next pass doesn't ask.
                        ledger.Record(file.Ledger);
                        delivered++;
                        break;

                    case Delivery.StillBeingSaved:
                        // A file written moments ago may still be a half-written one; the
                        // next pass looks again.
                        waiting++;
                        break;

                    case Delivery.Failed:
                        if (!Directory.Exists(copy.Folder))
                        {
                            // The folder went away mid-pass: report it as gone rather than
                            // every file behind it as failed.
                            return new FolderCopyPass(delivered, pending.Count - delivered, failed, FolderGone: true);
                        }

                        // A failed file stays waiting: the next pass tries it again.
                        failed++;
                        waiting++;
                        break;
                }
            }
        }
        finally
        {
            TryRemoveWorkFolder(work);
        }

        return new FolderCopyPass(delivered, waiting, failed, FolderGone: false);
    }

    /// <summary>
    /// Copies one file into <paramref name="folder"/> through <paramref name="work"/>: written
    /// whole as a <c>.partial</c>, then moved under its name. A file of the same name and size
    /// already there counts as delivered; one of a different size gets the next free numbered
    /// name.
    /// </summary>
    private async Task<Delivery> DeliverAsync(
        string source, string folder, string work, CancellationToken ct)
    {
        var info = new FileInfo(source);
        if (!info.Exists)
        {
            // Missing between the listing and here: nothing is touched.
            return Delivery.Missing;
        }

        // A file last written less than the export's threshold ago is treated as possibly
        // half-written and left for the next pass; nothing is copied and nothing recorded.
        if (_time.GetUtcNow().UtcDateTime - info.LastWriteTimeUtc < EventExporter._stillBeingSavedWithin)
        {
            return Delivery.StillBeingSaved;
        }

        var bytes = info.Length;
        var name = Path.GetFileName(source);

        var target = Path.Combine(folder, name);
        var existing = new FileInfo(target);
        if (existing.Exists)
        {
            // Same name and same length counts as already delivered, so a rerun after a crash
            // between the move and the record writes nothing twice.
            if (existing.Length == bytes)
            {
                return Delivery.Delivered;
            }

            // A clash of different size keeps the file already there and takes a numbered name
            // instead.
            target = NextFreeName(folder, name);
        }

        var partial = Path.Combine(work, name + ".partial");

        try
        {
            var workFolder = Directory.CreateDirectory(work);
            try
            {
                workFolder.Attributes |= FileAttributes.Hidden;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Hiding is a nicety: a drive that refuses the attribute still takes the copy.
            }

            if (!await EventExporter.CopyWholeAsync(source, partial, bytes, ct).ConfigureAwait(false))
            {
                // Grew while copying: the next pass looks at it again and decides then.
                return Delivery.StillBeingSaved;
            }

            // Overwrite is off: if another file took the target name since the check, the move
            // throws and the file counts as failed for this pass rather than replacing it.
            File.Move(partial, target, false);

            return Delivery.Delivered;
        }
        catch (OperationCanceledException)
        {
            EventExporter.TryDelete(partial);
            throw;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log.LogInformation(
                    "Copy to folders: couldn't copy {Source} to {Target} ({Message})", source, target, e.Message);

            EventExporter.TryDelete(partial);
            return Delivery.Failed;
        }
    }

    /// <summary>
    /// <c>photo (2).jpg</c>, <c>photo (3).jpg</c> and on: the first free name, numbered the
    /// way Explorer numbers a copy.
    /// </summary>
    private static string NextFreeName(string folder, string name)
    {
        var stem = Path.GetFileNameWithoutExtension(name);
        var extension = Path.GetExtension(name);

        // No upper bound: the loop ends at the first number whose name is free, starting at 2 so
        // the unnumbered name stays the first copy.
        for (var copy = 2; ; copy++)
        {
            // Invariant culture keeps the number in plain digits whatever the machine's culture.
            var candidate = Path.Combine(folder, string.Create(CultureInfo.InvariantCulture, $"{stem} ({copy}){extension}"));
            if (!File.Exists(candidate))
            {
                return candidate;
            }
        }
    }

    /// <summary>
    /// Removed when the pass left nothing in it (the common success); left behind while
    /// something is still in it.
    /// </summary>
    private static void TryRemoveWorkFolder(string work)
    {
        try
        {
            // Only an empty folder is deleted, so a .partial left by a failure that could not be
            // cleaned up is never removed along with it.
            if (Directory.Exists(work) && !Directory.EnumerateFileSystemEntries(work).Any())
            {
                Directory.Delete(work);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Left for a later pass to remove.
        }
    }

    private static string Full(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    /// <summary>
    /// The separator is appended before the prefix test so a sibling such as "Photos2" does not
    /// read as inside "Photos".
    /// </summary>
    private static bool IsSameOrInside(string path, string folder) =>
        string.Equals(path, folder, StringComparison.OrdinalIgnoreCase)
        || path.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    private enum Delivery
    {
        Delivered,

        /// <summary>Gone since the list was made. Not counted as waiting: a file that is
        /// <em>gone</em> will never deliver.</summary>
        Missing,

        StillBeingSaved,
        Failed,
    }
}
