using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace SysaVan.Booth.Services.Export;

/// <summary>
/// One folder an event keeps itself copied into - a network share, a USB drive, wherever the
/// operator points it - and which kinds of file go there.
/// </summary>
public sealed record FolderCopy(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("folder")] string Folder,
    [property: JsonPropertyName("kinds")] IReadOnlyList<ExportKind> Kinds);

/// <summary>
/// Which folders each event copies itself into, kept in one <see cref="FileName"/> in the
/// app's data folder.
///
/// Also keeps each copy's <see cref="FolderCopyLedger"/>, in the <see cref="LedgerFolderName"/>
/// folder beside it, one subfolder per event.
/// </summary>
public sealed class FolderCopies : IFolderCopies
{
    internal const string FileName = "copies.json";
    internal const string LedgerFolderName = "copies";

    private static readonly JsonSerializerOptions _json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _path;
    private readonly string _ledgers;
    private readonly ILogger<FolderCopies> _log;
    private readonly object _lock = new();
    private readonly Dictionary<string, FolderCopyLedger> _openLedgers = new(StringComparer.Ordinal);

    private Dictionary<string, List<FolderCopy>>? _copies;

    public FolderCopies(IAppPaths paths, ILogger<FolderCopies> log) : this(paths.DataDirectory, log)
    {
    }

    internal FolderCopies(string dataDirectory, ILogger<FolderCopies> log)
    {
        _path = Path.Combine(dataDirectory, FileName);
        _ledgers = Path.Combine(dataDirectory, LedgerFolderName);
        _log = log;
    }

    /// <summary>Raised with the event's id after a copy is added or stopped, synchronously on
    /// the thread that changed it - not on the UI thread: a subscriber that needs to repaint
    /// marshals the call itself.</summary>
    public event EventHandler<string>? Changed;

    /// <inheritdoc cref="IFolderCopies.CopiesOf"/>
    public IReadOnlyList<FolderCopy> CopiesOf(string eventId)
    {
        lock (_lock)
        {
            // A copy of the list is returned so callers never hold the cached list that Add and
            // StopCopy change under the lock.
            return Load().TryGetValue(eventId, out var copies)
                ? [.. copies]
                : [];
        }
    }

    /// <param name="alreadyCopied">
    /// Ledger keys recorded as delivered before the first pass
    /// (<see cref="FolderCopier.LedgerKeysOf"/>): a copy started this way only takes the files
    /// that arrive after it.
    /// </param>
    public FolderCopy Add(
        string eventId, string folder, IReadOnlyList<ExportKind> kinds,
        IEnumerable<string>? alreadyCopied)
    {
        ArgumentException.ThrowIfNullOrEmpty(eventId);
        ArgumentException.ThrowIfNullOrEmpty(folder);
        ArgumentNullException.ThrowIfNull(kinds);

        var copy = new FolderCopy(
            Guid.NewGuid().ToString("N")[..12],
            folder,
            [.. kinds]);

        lock (_lock)
        {
            // Records are written before the copy joins the list, so no pass can see the copy
            // while its ledger still lacks the files it should skip.
            if (alreadyCopied is not null)
            {
                // Through the same ledger object the copier records into: a separately-loaded
                // one would serve its own cached snapshot to the next pass and copy the
                // same sources the second time round.
                LedgerLocked(eventId, copy).RecordAll(alreadyCopied);
            }

            var all = Load();
            if (!all.TryGetValue(eventId, out var list))
            {
                all[eventId] = list = [];
            }

            list.Add(copy);
            Save();
        }

        // Raised outside the lock so a subscriber that calls back into this class cannot deadlock
        // against it.
        Changed?.Invoke(this, eventId);

        return copy;
    }

    public void StopCopy(string eventId, string copyId)
    {
        lock (_lock)
        {
            var all = Load();
            if (!all.TryGetValue(eventId, out var list) || list.RemoveAll(c => c.Id == copyId) == 0)
            {
                return;
            }

            // An event whose last copy stops is removed from the file altogether rather than kept
            // with an empty list.
            if (list.Count == 0)
            {
                all.Remove(eventId);
            }

            Save();

            // A ledger object can still be open - a pass reads it each time it runs - and this
            // deletes under it rather than handing it a ledger nothing points at.
            var key = LedgerKey(eventId, copyId);
            if (_openLedgers.Remove(key, out var openLedger))
            {
                openLedger.Delete();
            }
            else
            {
                // No open ledger: a fresh object is made only to delete the file it would have
                // read.
                new FolderCopyLedger(LedgerPath(eventId, copyId), _log).Delete();
            }
        }

        Changed?.Invoke(this, eventId);
    }

    /// <inheritdoc cref="IFolderCopies.LedgerOf"/>
    public FolderCopyLedger LedgerOf(string eventId, FolderCopy copy)
    {
        lock (_lock)
        {
            return LedgerLocked(eventId, copy);
        }
    }

    /// <summary>
    /// One ledger object per copy: <see cref="StopCopy"/> has to delete under the same instance
    /// the copier is handed, or the copier answers the next confirmation from its own cached
    /// snapshot and copies again what was just forgotten.
    /// </summary>
    private FolderCopyLedger LedgerLocked(string eventId, FolderCopy copy)
    {
        var key = LedgerKey(eventId, copy.Id);
        if (!_openLedgers.TryGetValue(key, out var ledger))
        {
            _openLedgers[key] = ledger = new FolderCopyLedger(LedgerPath(eventId, copy.Id), _log);
        }

        return ledger;
    }

    /// <summary>
    /// Joined with "/" for the in-memory key only; the path on disk goes through SafeName
    /// separately.
    /// </summary>
    private static string LedgerKey(string eventId, string copyId) => eventId + "/" + copyId;

    private string LedgerPath(string eventId, string copyId) =>
        Path.Combine(_ledgers, SafeName(eventId), SafeName(copyId) + ".txt");

    /// <summary>
    /// The id with every character a file name can't hold replaced by <c>_</c>.
    /// </summary>
    private static string SafeName(string id)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new System.Text.StringBuilder(id.Length);
        foreach (var c in id)
        {
            safe.Append(Array.IndexOf(invalid, c) >= 0 ? '_' : c);
        }

        return safe.ToString();
    }

    private Dictionary<string, List<FolderCopy>> Load()
    {
        if (_copies is not null)
        {
            return _copies;
        }

        try
        {
            // Loaded once and cached; later calls return the same dictionary that Add and StopCopy
            // change and Save writes.
            _copies = !File.Exists(_path)
                ? []
                : JsonSerializer.Deserialize<Dictionary<string, List<FolderCopy>>>(File.ReadAllBytes(_path), _json) ?? [];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            // Never let the error reach the caller: an unreadable file starts with no copies.
            _log.LogWarning(e, "Couldn't read the folder copies in {Path}; starting with none", _path);
            _copies = [];
        }

        return _copies;
    }

    private void Save()
    {
        try
        {
            // Called under the lock, so the async write is waited on synchronously to finish
            // before the lock is released.
            AtomicFile.WriteAllBytesAsync(_path, JsonSerializer.SerializeToUtf8Bytes(_copies, _json)).GetAwaiter().GetResult();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The in-memory set wins for this session; the next save writes it whole again.
            _log.LogWarning(e, "Couldn't save the folder copies to {Path}", _path);
        }
    }
}
