namespace SysaVan.Booth.Services.Storage;

/// <summary>
/// Wire-string helpers for <see cref="PrintQueueStatus"/>. Each enum member
/// maps 1:1 to a stable lower-case string that the SQLite CHECK constraint on
/// <c>print_queue.status</c> also lists. Keep all three in sync if a state is
/// ever added or renamed.
/// </summary>
internal static class PrintQueueStatusWire
{
    /// <summary>
    /// These strings must match the CHECK constraint on print_queue.status; a value missing there
    /// fails the insert or update at the database.
    /// </summary>
    public const string Queued = "queued";
    public const string Printing = "printing";
    public const string Done = "done";
    public const string Failed = "failed";

    /// <summary>Encodes a typed status to the SQLite wire form.</summary>
    public static string ToWire(this PrintQueueStatus s) => s switch
    {
        PrintQueueStatus.Queued => Queued,
        PrintQueueStatus.Printing => Printing,
        PrintQueueStatus.Done => Done,
        PrintQueueStatus.Failed => Failed,
        _ => throw new ArgumentOutOfRangeException(nameof(s), s, "Unknown PrintQueueStatus"),
    };

    /// <summary>
    /// Decodes the SQLite wire string to its typed status. Throws on unknown wire
    /// so a future migration that adds a state cannot silently project to null.
    /// </summary>
    public static PrintQueueStatus FromWire(string wire) => wire switch
    {
        Queued => PrintQueueStatus.Queued,
        Printing => PrintQueueStatus.Printing,
        Done => PrintQueueStatus.Done,
        Failed => PrintQueueStatus.Failed,
        _ => throw new InvalidOperationException(
            $"Unknown print_queue.status wire value '{wire}'"),
    };
}
