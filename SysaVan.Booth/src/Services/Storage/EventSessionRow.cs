namespace SysaVan.Booth.Services.Storage;

/// <summary>
/// One Qr to Photos session for a specific event, identified by the event, the watch folder
/// and the run-session id.
/// </summary>
/// <param name="EventId">Bare event slug.</param>
/// <param name="WatchFolder">
/// Absolute watch folder path the booth was polling when this session landed.
/// </param>
/// <param name="RunSessionId">
/// Session id generated for the run (typically <c>Guid.ToString("D")</c>).
/// </param>
/// <param name="Status">The most recent state for this row.</param>
/// <param name="StartedAt">
/// Wall-clock instant this (event, run-session) was first observed active on this booth.
/// </param>
/// <param name="StoppedAt">
/// Set when <see cref="Status"/> transitions to <see cref="EventSessionStatus.Stopped"/>;
/// null while the session is still active.
/// </param>
/// <param name="PrintConfigIds">
/// Comma-separated printer configuration id list for this event, or null until it is known.
/// </param>
public sealed record EventSessionRow(
    string EventId,
    string WatchFolder,
    string RunSessionId,
    EventSessionStatus Status,
    DateTimeOffset StartedAt,
    DateTimeOffset? StoppedAt,
    string? PrintConfigIds = null);
