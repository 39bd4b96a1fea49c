using System.IO;
using Microsoft.Extensions.Logging;

namespace SysaVan.Booth.Services.Export;

/// <summary>
/// Which of an event's files a <see cref="FolderCopy"/> has already put into its folder.
///
/// One record per line, of the <see cref="ExportFile.Ledger"/>. An append-only text file
/// because the events that matter - a crash between the copy and its record, a line torn by a
/// power cut - all cost at most one redundant check of a file already known to be there, and
/// nothing costs a rewrite or a deserializer's patience.
/// </summary>
public sealed class FolderCopyLedger
{
    private readonly string _path;
    private readonly ILogger _log;
    private readonly object _lock = new();

    private HashSet<string>? _copied;
    private bool _deleted;

    internal FolderCopyLedger(string path, ILogger log)
    {
        _path = path;
        _log = log;
    }

    /// <summary>Where the keys live: in the app's data folder, not in the folder the copy
    /// writes to.</summary>
    internal string FilePath => _path;

    /// <summary>
    /// Takes a path and normalises it, so the same file written two ways reads as one copy
    /// already made.
    /// </summary>
    public bool Has(string source)
    {
        lock (_lock)
        {
            return Load().Contains(Normalize(source));
        }
    }

    public void Record(string source) => RecordAll([source]);

    /// <summary>
    /// Appends the sources not recorded yet. After <see cref="Delete"/> it records nothing,
    /// which is what deleting a copy asked for.
    /// </summary>
    public void RecordAll(IEnumerable<string> sources)
    {
        lock (_lock)
        {
            if (_deleted)
            {
                return;
            }

            // Through the set, not the enumerable: a source already recorded, or listed twice,
            // is written once.
            var copied = Load();
            // Normalised before adding, and copied.Add returns false for a duplicate, so only new
            // keys reach the file.
            var added = sources.Select(Normalize).Where(copied.Add).ToList();
            if (added.Count == 0)
            {
                return;
            }

            try
            {
                // The per-event subfolder may not exist yet on the first record.
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.AppendAllLines(_path, added);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // In memory for this session; the next launch re-reads what made it to the
                // disk, and a source that was never recorded is copied again.
                _log.LogWarning(e, "Couldn't write the copy ledger {Path}", _path);
            }
        }
    }

    /// <summary>Every recorded source, including those of files the event no longer
    /// lists.</summary>
    public IReadOnlyCollection<string> All()
    {
        lock (_lock)
        {
            return [.. Load()];
        }
    }

    /// <summary>
    /// Forgets every record and deletes the file. A <see cref="FolderCopier.PassAsync"/>
    /// still running on this ledger records nothing afterwards, because <see cref="RecordAll"/>
    /// checks <see cref="_deleted"/> under the lock at the moment of the write.
    /// </summary>
    internal void Delete()
    {
        lock (_lock)
        {
            _deleted = true;
            // Emptied as well as flagged so Has answers false for everything from now on, whatever
            // was cached.
            _copied = [];

            try
            {
                File.Delete(_path);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                _log.LogWarning(e, "Couldn't delete the copy ledger {Path}", _path);
            }
        }
    }

    private HashSet<string> Load()
    {
        if (_copied is not null)
        {
            return _copied;
        }

        try
        {
            _copied = File.Exists(_path)
                // An absent file is the normal "nothing copied yet": no warning.
                ? new HashSet<string>(File.ReadAllLines(_path).Where(l => l.Length > 0), StringComparer.Ordinal)
                : new HashSet<string>(StringComparer.Ordinal);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Started empty: a file already in the folder with the same name and size still
            // counts as delivered when a pass reaches it.
            _log.LogWarning(e, "Couldn't read the copy ledger {Path}; files already in the folder count as copied", _path);
            _copied = new HashSet<string>(StringComparer.Ordinal);
        }

        return _copied;
    }

    /// <summary>
    /// Lowercased so paths differing only in case share one key; "C:\Booth\A.JPG" and
    /// "c:\booth\a.jpg" both become "c:\booth\a.jpg".
    /// </summary>
    internal static string Normalize(string source) => Path.GetFullPath(source).ToLowerInvariant();
}
