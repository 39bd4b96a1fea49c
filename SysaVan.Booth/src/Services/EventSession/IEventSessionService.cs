/*
 * Declares the contract for controlling an event session, plus the result records its start and
 * resume calls return. Callers read the current-state properties, subscribe to StateChanged, and
 * match the returned record by its subtype to learn whether a start or resume succeeded, found the
 * folder missing or unreadable, or, for starts, met an already active event.
 */
using SysaVan.Booth.Services.Capture;
using SysaVan.Booth.Services.FileWatcher;
using SysaVan.Booth.Services.Network.Models;

namespace SysaVan.Booth.Services.EventSession;

/// <summary>The running event: its watch folder, start, stop, pause and resume (EventSessionService).</summary>
public interface IEventSessionService
{
    string? CurrentEventId { get; }
    string? CurrentRunSessionId { get; }
    string? CurrentWatchFolder { get; }
    bool IsWatchFolderMissing { get; }
    IReadOnlyList<CantOpenFile> CantOpenFiles { get; }
    string? CurrentPrintConfigIds { get; }
    string? CurrentWatchFolderVersion { get; }
    bool IsPaused { get; }
    WifiCredentials? CurrentOfflineWifiCredentials { get; }
    string? CurrentOfflineEventName { get; }

    event EventHandler? StateChanged;

    /// <summary>
    /// The overloads differ only in how many of the print arguments they take; the shorter ones
    /// leave out printConfigIds and printingChoices.
    /// </summary>
    Task<EventSessionStartResult> StartAsync(string eventId, string watchFolder, CancellationToken cancellationToken);
    Task<EventSessionStartResult> StartAsync(string eventId, string watchFolder, string? printConfigIds, CancellationToken cancellationToken);
    Task<EventSessionStartResult> StartAsync(string eventId, string watchFolder, string? printConfigIds,
        CaptureEventPrinting? printingChoices, CancellationToken cancellationToken);
    Task<EventSessionStartResult> StartOfflineAsync(string eventName, string watchFolder, WifiCredentials wifiCredentials,
        CancellationToken cancellationToken);
    /// <summary>
    /// drainBudget is nullable, so callers may stop without giving a time budget.
    /// </summary>
    Task StopAsync(TimeSpan? drainBudget, CancellationToken cancellationToken);
    Task<string?> EndLeftRunningAsync(CancellationToken cancellationToken);
    Task<EventSessionResumeResult> ResumeIfActiveAsync(CancellationToken cancellationToken);
    Task PauseAsync(CancellationToken cancellationToken);
    Task ResumeAsync(CancellationToken cancellationToken);
}

/// <summary>
/// Abstract base with nested sealed variants; callers branch on the concrete subtype rather than on
/// a status flag.
/// </summary>
public abstract record EventSessionStartResult
{
    public sealed record Ok(string EventId, string WatchFolder) : EventSessionStartResult;
    public sealed record FolderMissing(string Folder) : EventSessionStartResult;
    public sealed record FolderUnreadable(string Folder, string Reason) : EventSessionStartResult;
    public sealed record AlreadyActive(string ActiveEventId) : EventSessionStartResult;
}

/// <summary>
/// Unlike the start variants, every failure case here also carries the EventId, and NothingToResume
/// holds no data.
/// </summary>
public abstract record EventSessionResumeResult
{
    public sealed record NothingToResume : EventSessionResumeResult;
    public sealed record Resumed(string EventId, string WatchFolder) : EventSessionResumeResult;
    public sealed record FolderMissing(string EventId, string Folder) : EventSessionResumeResult;
    public sealed record FolderUnreadable(string EventId, string Folder, string Reason) : EventSessionResumeResult;
}
