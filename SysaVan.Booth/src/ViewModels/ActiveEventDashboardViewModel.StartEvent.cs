/*
 * Re-arms a stopped event from the dashboard. It clears earlier messages, resyncs the event, asks
 * an optional capture start check whether capture may begin, and then starts the event session on
 * the cached watch folder. A refusal or failed outcome is reported through OperationErrorMessage
 * and a logged warning. A thrown exception is logged and shown as a generic message. IsStarting
 * and the command's can-execute state are raised for the whole run and reset in the finally block
 * on every exit, including the early returns.
 */
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services;
using SysaVan.Booth.Services.Capture;
using SysaVan.Booth.Services.EventSession;

namespace SysaVan.Booth.ViewModels;

public sealed partial class ActiveEventDashboardViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Re-arms the event this dashboard last stopped, using the event id and
    /// watch folder cached when it stopped. Without a cached pair it logs a
    /// warning and does nothing.
    /// <para>
    /// The event is synced again first. A failed sync, or a capture start
    /// check that refuses, stops the re-arm with a message for the staff.
    /// </para>
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStartEvent))]
    private async Task StartEventAsync()
    {
        if (string.IsNullOrEmpty(_stoppedEventId) || string.IsNullOrEmpty(_stoppedWatchFolder)) { _log.LogWarning("StartEvent invoked without cached (eventId, watchFolder) pair -- ignored"); return; }
        OperationErrorMessage = null;
        StartNotice = null;
        // Clears any start line left from an earlier run, so only this run's outcome can set it
        // again.
        _startLine?.Set(null);

        // Locals keep the id and folder fixed across the awaits below, even if the cached fields
        // are reassigned meanwhile.
        string eventId = _stoppedEventId;
        string watchFolder = _stoppedWatchFolder;
        try
        {
            IsStarting = true;
            // Makes bound controls re-query CanStartEvent now that a start is in progress.
            StartEventCommand.NotifyCanExecuteChanged();
            SyncResult synced = await _syncService.SyncAsync(eventId, CancellationToken.None);
            if (synced is SyncResult.Failed failed)
            {
                OperationErrorMessage = failed.Message;
                _log.LogWarning("Auto-resync before Start failed for {EventId}: {Message}", eventId, failed.Message);
                return;
            }
            // Prefers the selected event's type, then the picked event's type only when its id
            // matches, and otherwise falls back to Share. For example, with no selection and a
            // picked event of another id, the type is Share.
            EventType type = Context?.SelectedEvent?.Type
                ?? (_picked is not null && _picked.Id == eventId ? _picked.Type : EventType.Share);
            // Without a capture start service there is no check, and the start goes ahead.
            CaptureStartLine? line = _captureStart is not null
                ? await _captureStart.CheckAsync(eventId, type)
                : null;
            // A line that allows the start is not an error, but its text is still compared after a
            // successful start.
            if (line is not null && !line.MayStart)
            {
                OperationErrorMessage = line.Line;
                _log.LogWarning("Start refused for capture event {EventId}: {Line}", eventId, line.Line);
                return;
            }

            EventSessionStartResult result = await _eventSession
                .StartAsync(eventId, watchFolder, CancellationToken.None);
            switch (result)
            {
                case EventSessionStartResult.Ok:
                    // UsingSaved means the start ran on previously saved sync data. The notice
                    // wording depends on IsOffline, and the saved sync time is kept alongside it.
                    if (synced is SyncResult.UsingSaved saved)
                    {
                        StartNotice = IsOffline
                            ? SyncResult.StartedOfflineNotice(saved.SyncedAt, _time.LocalTimeZone)
                            : SyncResult.UsingSavedNotice(saved.SyncedAt, _time.LocalTimeZone);
                        _startNoticeSyncedAt = saved.SyncedAt;
                    }
                    // Exact text match: only this one message from the capture check sets the
                    // dashboard's start line.
                    if (line is not null && line.Line == "Its sync couldn't be read, so it runs without the camera.")
                    {
                        _startLine?.Set("Its sync couldn't be read, so it runs without the camera.");
                    }
                    break;
                case EventSessionStartResult.FolderMissing missing:
                    OperationErrorMessage = $"That folder no longer exists: {missing.Folder}";
                    _log.LogWarning("Start re-arm failed: folder missing for {EventId} ({Folder})", eventId, missing.Folder);
                    break;
                case EventSessionStartResult.FolderUnreadable unreadable:
                    OperationErrorMessage = $"SysaVan can't read the watch folder. Check it exists and you have permission: {unreadable.Folder}";
                    _log.LogWarning("Start re-arm failed: folder unreadable for {EventId} ({Folder}): {Reason}", eventId, unreadable.Folder, unreadable.Reason);
                    break;
                case EventSessionStartResult.AlreadyActive already:
                    // Another event is already armed on this booth: surface it
                    // rather than swallow it, and leave the session's state untouched.
                    OperationErrorMessage = "Another event is already running on this booth.";
                    _log.LogWarning("Start re-arm returned AlreadyActive for {EventId} ({ActiveId})", eventId, already.ActiveEventId);
                    break;
                // Any other result type gets the same generic message as a thrown exception.
                default:
                    OperationErrorMessage = "Couldn't start the event. Check the logs and try again.";
                    _log.LogWarning("Start re-arm returned unknown result type {Type} for {EventId}", result.GetType().Name, eventId);
                    break;
            }
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "StartEvent re-arm threw for {EventId}", eventId);
            OperationErrorMessage = "Couldn't start the event. Check the logs and try again.";
        }
        finally
        {
            IsStarting = false;
            StartEventCommand.NotifyCanExecuteChanged();
        }
    }
}
