using System.IO;
using Microsoft.Extensions.Logging;

namespace SysaVan.Booth.Services.Export;

/// <summary>What an export run did, counted file by file.</summary>
public sealed record ExportResult(int Copied, int AlreadyThere, int StillBeingSaved, int Failed, bool DestinationGone)
{
    /// <summary>Files that are there, whether copied now or already. What the status line shows.</summary>
    public int There => Copied + AlreadyThere;
}

/// <summary>What Export's progress bar shows, so a progress bar is one line.</summary>
public sealed record ExportProgress(int Done, int Total);

/// <summary>
/// <para>Streaming, not <see cref="File.ReadAllBytesAsync(string, CancellationToken)"/> — files are the finished card, a
/// few MB each, tens of them.</para>
/// <para>Temporary name first, then a rename, so a pulled USB stick never holds half a photo under a real one.</para>
/// <para>Skip what's already there (same name and size). Don't delete except our own <c>.partial</c>.</para>
/// <para>And a folder that's gone is fatal — a USB stick does go away. So it's checked whenever a copy fails, and the
/// run stops.</para>
/// </summary>
public sealed class EventExporter
{
    /// <summary>
    /// Same size as Stream.CopyToAsync's own default buffer, used for both streams of a copy.
    /// </summary>
    private const int BufferSize = 81920;
    /// <summary>
    /// Files last written within this window of "now" are treated as possibly still open for
    /// writing and left for a later run.
    /// </summary>
    internal static readonly TimeSpan _stillBeingSavedWithin = TimeSpan.FromSeconds(3);

    private readonly TimeProvider _time;
    private readonly ILogger<EventExporter> _log;

    public EventExporter(TimeProvider time, ILogger<EventExporter> log)
    {
        _time = time;
        _log = log;
    }

    /// <summary>
    /// The event's own folder goes one level down, named after the event's photos folder — so a stick holds each
    /// event's photos separately instead of everyone's mixed together.
    /// </summary>
    public static string DestinationFor(string picked, string watchFolder)
        => Path.Combine(picked, Path.GetFileName(Path.TrimEndingDirectorySeparator(watchFolder)));

    /// <summary>Why a picked folder isn't one, or <see langword="null"/> when it is.</summary>
    public static string? WhyNot(string? picked, string watchFolder)
    {
        if (string.IsNullOrWhiteSpace(picked) || !Path.IsPathFullyQualified(picked))
            return "Pick a folder or a drive.";

        // Both sides go through GetFullPath and lose any trailing separator, so "D:\Photos\" and
        // "d:\photos" compare equal.
        string to = Full(DestinationFor(picked, watchFolder));
        string from = Full(watchFolder);
        // Checked both ways: writing into the photos folder, or picking a parent so the
        // destination lands on it, would copy an event into itself.
        return IsSameOrInside(to, from) || IsSameOrInside(from, to)
            ? "That's this event's own photos folder. Pick another one, like a USB drive."
            : null;
    }

    /// <summary>
    /// Copies the files under <paramref name="destination"/>, each into its kind's folder.
    /// </summary>
    /// <remarks>
    /// With <paramref name="savedWhole"/> the files are known to be complete, so ones written moments ago aren't held
    /// back as still being saved.
    /// </remarks>
    public async Task<ExportResult> CopyAsync(
        IReadOnlyList<ExportFile> files,
        string destination,
        IProgress<ExportProgress>? progress,
        CancellationToken ct,
        bool savedWhole = false)
    {
        ArgumentNullException.ThrowIfNull(files);
        // An empty destination would make Path.Combine resolve against the working directory.
        ArgumentException.ThrowIfNullOrEmpty(destination);

        // Before the folders — this creates some.
        try { Directory.CreateDirectory(destination); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log.LogInformation("Export: can't reach {Destination} ({Message})", destination, e.Message);
            return new(0, 0, 0, 0, DestinationGone: true);
        }

        int copied = 0, there = 0, saving = 0, failed = 0;

        for (int i = 0; i < files.Count; i++)
        {
            // Checked between files only; a cancel mid-file is handled inside CopyOneAsync, which
            // removes its .partial.
            ct.ThrowIfCancellationRequested();
            ExportFile file = files[i];
            string target = Path.Combine(destination, ExportKinds.FolderName(file.Kind), Path.GetFileName(file.Source));

            Outcome outcome = await CopyOneAsync(file.Source, target, savedWhole, ct).ConfigureAwait(false);
            switch (outcome)
            {
                case Outcome.Copied: copied++; break;
                case Outcome.AlreadyThere: there++; break;
                case Outcome.StillBeingSaved: saving++; break;
                case Outcome.Failed:
                    // A failure only becomes fatal when the destination root itself has vanished;
                    // the failing file is counted before returning so totals stay honest.
                    if (!Directory.Exists(destination))
                        return new(copied, there, saving, failed + 1, DestinationGone: true);
                    failed++;
                    break;
                // Not counted anywhere and not a failure, so Copied + AlreadyThere +
                // StillBeingSaved + Failed can be less than files.Count.
                case Outcome.Missing: break; // gone between being listed and being copied
            }

            // Reported for every file, including skipped and missing ones, so Done reaches Total
            // on a full run.
            progress?.Report(new(i + 1, files.Count));
        }

        return new(copied, there, saving, failed, DestinationGone: false);
    }

    private async Task<Outcome> CopyOneAsync(string source, string target, bool savedWhole, CancellationToken ct)
    {
        var from = new FileInfo(source);
        if (!from.Exists)
            return Outcome.Missing;
        // A file written moments ago may still be being saved.
        if (!savedWhole && _time.GetUtcNow().UtcDateTime - from.LastWriteTimeUtc < _stillBeingSavedWithin)
            return Outcome.StillBeingSaved;

        long size = from.Length;
        var to = new FileInfo(target);
        // Matching is by name and size only, so a same-size file with different contents is
        // skipped as already there.
        if (to.Exists && to.Length == size)
            return Outcome.AlreadyThere;

        string partial = target + ".partial";
        try
        {
            // A kind's subfolder may not exist yet; creating it here keeps empty kinds from
            // leaving empty folders.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            if (!await CopyWholeAsync(source, partial, size, ct).ConfigureAwait(false))
                return Outcome.StillBeingSaved; // it changed while we copied it
            // Overwrite is needed because a target of a different size may already exist from an
            // earlier run.
            File.Move(partial, target, overwrite: true);
            return Outcome.Copied;
        }
        catch (OperationCanceledException)
        {
            TryDelete(partial);
            // Rethrown so the caller's loop stops; the result counts are not returned on cancel.
            throw;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log.LogInformation("Export: couldn't copy {Source} to {Target} ({Message})", source, target, e.Message);
            TryDelete(partial);
            return Outcome.Failed;
        }
    }

    /// <returns>
    /// False if the file changed while it was copied (grew, or went away).
    /// </returns>
    internal static async Task<bool> CopyWholeAsync(string source, string partial, long length, CancellationToken ct)
    {
        // Shared write and delete access lets the copy open a file the booth still holds; the
        // length check afterwards catches any change.
        await using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, BufferSize, useAsync: true))
        await using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, useAsync: true))
            await input.CopyToAsync(output, ct).ConfigureAwait(false);

        // Same length or don't keep it — a half-written file must not end up under a real name.
        var now = new FileInfo(source);
        // Both the source's current length and the written length must equal the length taken
        // before copying; any change makes the copy untrustworthy.
        if (!now.Exists || now.Length != length || new FileInfo(partial).Length != length)
        {
            TryDelete(partial);
            return false;
        }

        return true;
    }

    internal static void TryDelete(string path)
    {
        // Best effort: a missing file is not an error for File.Delete, and a locked or unreachable
        // one is left behind.
        try { File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private static string Full(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    /// <summary>
    /// The separator is appended so "D:\Event1" is not taken as inside "D:\Event".
    /// </summary>
    private static bool IsSameOrInside(string path, string folder)
        => path.Equals(folder, StringComparison.OrdinalIgnoreCase)
           || path.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    private enum Outcome { Copied, AlreadyThere, StillBeingSaved, Failed, Missing }
}
