namespace SysaVan.Booth.Services.Storage;

/// <summary>
/// One surrogate-key print queue row.
/// </summary>
/// <param name="Id">Surrogate primary key. 0 on insert (DB assigns).</param>
/// <param name="EventId">Bare event slug. Booth scopes its queue per active event.</param>
/// <param name="LocalMediaKey">
/// UNC- or drive-letter-absolute path that identifies the photo.
/// </param>
/// <param name="Copies">Number of copies to print.</param>
/// <param name="Status">Current state in the state machine.</param>
/// <param name="Attempts">Count of failed dispatch attempts so far.</param>
/// <param name="NextAttemptAt">Earliest wall-clock at which the dispatcher should consider this row.</param>
/// <param name="PrinterConfigId">
/// The printer configuration id stamped on this row at enqueue time, or null when none was resolved.
/// </param>
/// <param name="RequestedClass">
/// The printer class the print was enqueued against, or null when none was recorded.
/// </param>
/// <param name="CreatedAt">Wall-clock insert instant.</param>
/// <param name="UpdatedAt">Wall-clock instant of the last state advance.</param>
/// <param name="LastError">Message from the most recent dispatch failure, or null if none.</param>
public sealed record PrintQueueRow(
    long Id,
    string EventId,
    string LocalMediaKey,
    int Copies,
    PrintQueueStatus Status,
    int Attempts,
    DateTimeOffset NextAttemptAt,
    long? PrinterConfigId,
    string? RequestedClass,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    string? LastError);
