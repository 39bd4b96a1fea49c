using System;
using System.Collections.Generic;
using System.Globalization;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using SysaVan.Booth.Services;
using SysaVan.Booth.Services.Diagnostics;
using SysaVan.Booth.Services.FileWatcher;
using SysaVan.Booth.Services.Storage;
using SysaVan.Booth.Services.Sync;
using SysaVan.Booth.Services.Upload;
using SysaVan.Booth.Services.Variants;

namespace SysaVan.Booth.ViewModels
{
    /// <summary>
    /// Active Event dashboard view-model.
    ///
    /// Surfaces the confirmed start facts + the queue / failure / station
    /// telemetry the operator needs while the run is in progress. All
    /// reads come from process-wide state (the started-event session,
    /// the queue-depth observer) so the dashboard reflects the same
    /// truth the rest of the app sees.
    ///
    /// <see cref="ObservableObject"/> with <c>[RelayCommand]</c> WPF bindings
    /// (<c>Command="{Binding …}"</c>).
    /// </summary>
    public sealed partial class ActiveEventDashboardViewModel : ObservableObject, IDisposable
    {
        [RelayCommand(CanExecute = nameof(CanTestUploadSpeed))]
        private async Task TestUploadSpeedAsync(CancellationToken ct)
        {
            var eventId = _eventSession.CurrentEventId;
            if (string.IsNullOrEmpty(eventId)) return;

            // The previous label and failure flag are captured before the "Testing…" state
            // overwrites them, so a caller cancel can restore them.
            var wasFailed = LastConnectionTestFailed;
            var wasStatus = ConnectionTestStatus;
            var measured = false;
            SpeedTestWindow = SpeedTestWindow.Testing;
            IsTestingConnection = true;
            LastConnectionTestFailed = false;
            ConnectionTestStatus = "Testing…";
            // The command re-reads IsTestingConnection through CanTestUploadSpeed, which disables
            // the button while the test runs and blocks a second overlapping run.
            TestUploadSpeedCommand.NotifyCanExecuteChanged();

            // Linked to the command's token so either the caller or the _testTimeout deadline
            // stops the run; disposed when the method returns.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(_testTimeout);
            try
            {
                var result = await _connectionTest
                    .RunAsync(eventId, timeoutCts.Token)
                    .ConfigureAwait(true);

                if (result.Ok && result.UploadMbps is { } mbpsOk)
                {
                    LastConnectionTestFailed = false;
                    // Rounded to whole megabits for the tile; for example 12.6 Mbps shows as "13
                    // Mbps · just now".
                    ConnectionTestStatus = $"{Math.Round(mbpsOk):0} Mbps · just now";
                    ShowSpeedTestResult(mbpsOk);
                    measured = true;
                }
                // The uplink measured but was flagged as too slow — render
                // it as a completed speed test with the measured value, not as an
                // error. Anything else stays the "Test failed" tile + failure window.
                else if (result.FailureReason == "connection too slow"
                         && result.UploadMbps is { } mbpsSlow)
                {
                    // A "too slow" result that still carries a measured value counts as a
                    // completed test: it is not flagged failed and it starts the cooldown like any
                    // measurement.
                    LastConnectionTestFailed = false;
                    ConnectionTestStatus = $"{MbpsDisplay(mbpsSlow)} Mbps · just now";
                    ShowSpeedTestResult(mbpsSlow);
                    measured = true;
                }
                else
                {
                    ConnectionTestStatus = ConnectionTestLabel(result.FailureReason);
                    LastConnectionTestFailed = true;
                    ShowSpeedTestFailure(result.FailureReason);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only the caller's cancellation lands here: the linked timeout also throws
                // OperationCanceledException, so this filter separates a user or shutdown cancel
                // from a timeout. If the same event is still running, the tile goes back to the
                // label and failure flag it showed before the test; if the event changed or
                // stopped, the old label would belong to another event, so it is blanked.
                var stillActive = string.Equals(_eventSession.CurrentEventId, eventId, StringComparison.Ordinal);
                ConnectionTestStatus = stillActive ? wasStatus : string.Empty;
                LastConnectionTestFailed = stillActive && wasFailed;
            }
            catch (OperationCanceledException)
            {
                // Reached when the linked token fired but the caller's token did not, meaning
                // _testTimeout expired; that case is shown as a "timeout" failure, not as a silent
                // cancel.
                ConnectionTestStatus = ConnectionTestLabel("timeout");
                LastConnectionTestFailed = true;
                ShowSpeedTestFailure("timeout");
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Upload Speed Test threw");
                ConnectionTestStatus = ConnectionTestLabel("unexpected error");
                LastConnectionTestFailed = true;
                ShowSpeedTestFailure("unexpected error");
            }
            finally
            {
                // The cooldown in CanTestUploadSpeed starts only after a real measurement, so a
                // failed, timed-out or cancelled test can be retried at once.
                if (measured)
                    _lastTestAt = _time.GetUtcNow();
                IsTestingConnection = false;
                TestUploadSpeedCommand.NotifyCanExecuteChanged();
            }
        }

        private bool CanTestUploadSpeed()
        {
            if (IsTestingConnection) return false;
            if (!IsRunning || string.IsNullOrEmpty(_eventSession.CurrentEventId)) return false;
            // Blocks a new test until _testCooldown has passed since the last measured result;
            // _lastTestAt is null until the first measurement, so the first test is always allowed
            // once the other checks pass.
            if (_lastTestAt is { } prev && (_time.GetUtcNow() - prev) < _testCooldown)
                return false;
            return true;
        }

        /// <summary>
        /// Operator clicks "Retry" on a guest-row that landed in
        /// <c>Failed</c>. Flips the row back to <c>Pending</c>, clears the
        /// prior <c>LastError</c>, then publishes a queue refresh so the
        /// engine picks it up on the next round. The next descriptive
        /// error message from the engine and HTTP client
        /// surfaces verbatim through <see cref="UploadRowViewModel.Status"/>.
        /// No-op if the row is gone or no longer in the Failed state.
        /// </summary>
        [RelayCommand]
        private void RetryRow(long rowId)
        {
            var eventId = _eventSession.CurrentEventId;
            if (string.IsNullOrEmpty(eventId) || rowId <= 0) return;
            try
            {
                // RearmFailedRow returns false when the row is gone or no longer Failed; publish
                // and wake happen only after a real change.
                if (_uploadRepo.RearmFailedRow(rowId, _time.GetUtcNow()))
                {
                    _log.LogInformation("RetryRow {RowId} re-armed for event {EventId}",
                        rowId, eventId);
                    // The queue refresh is published before the engine is woken, so the dashboard
                    // and the engine both see the re-armed Pending row.
                    _queuePublisher.Publish(eventId);
                    _engineWaker.Wake();
                }
                else
                {
                    _log.LogDebug("RetryRow {RowId} no-op (row no longer in failed state)", rowId);
                }
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "RetryRow {RowId} threw for event {EventId}", rowId, eventId);
            }
        }

        [RelayCommand(CanExecute = nameof(CanRetryAllFailedShares))]
        private void RetryAllFailedShares()
        {
            var eventId = _eventSession.CurrentEventId;
            if (string.IsNullOrEmpty(eventId)) return;
            try
            {
                var rearmed = _shareRepo.RearmAllFailed(eventId, _time.GetUtcNow());
                _log.LogInformation(
                    "RetryAllFailedShares re-armed {Count} failed share rows for event {EventId}",
                    rearmed, eventId);
                // Nothing was re-armed, so there is no queue change to publish and the relay is
                // not woken.
                if (rearmed == 0) return;
                _queuePublisher.Publish(eventId);
                _shareRelayWaker.Wake();
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "RetryAllFailedShares threw for event {EventId}", eventId);
            }
        }
        private bool CanRetryAllFailedShares() => HasShareFailures && IsRunning;

        [RelayCommand(CanExecute = nameof(CanRetryFailedTransforms))]
        private async Task RetryFailedTransformsAsync(CancellationToken ct)
        {
            var eventId = _eventSession.CurrentEventId;
            if (string.IsNullOrEmpty(eventId)) return;

            // Set before the await and cleared in finally, so CanRetryFailedTransforms keeps the
            // button disabled for the whole request, including when it throws.
            _isRetryingTransforms = true;
            TransformRetryWarning = string.Empty;
            RetryFailedTransformsCommand.NotifyCanExecuteChanged();
            try
            {
                // A fresh id for every click; it is passed through to the retry API with each
                // request.
                var crossDeviceId = Guid.NewGuid();
                var result = await _transformFailuresApi.RetryAsync(eventId, crossDeviceId, null, ct);

                switch (result)
                {
                    case MediaTransformRetryResult.Ok ok:
                        _log.LogInformation(
                            "RetryFailedTransforms for event {EventId}: requested {Requested}, enqueued {Enqueued}, insufficientCredits {InsufficientCredits}",
                            eventId, ok.Body.Requested, ok.Body.Enqueued, ok.Body.InsufficientCredits);
                        TransformRetryWarning = TransformRetryFeedback.Format(ok.Body);
                        break;
                    default:
                        _log.LogWarning(
                            "RetryFailedTransforms got {Result} for event {EventId}",
                            result.GetType().Name, eventId);
                        TransformRetryWarning = "Retry didn't complete — wait a moment; if the photos are still listed, click Retry again.";
                        break;
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // A caller cancel is rethrown so the command reports cancellation rather than
                // logging it as an error; the finally block still clears the in-progress flag.
                throw;
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "RetryFailedTransforms threw for event {EventId}", eventId);
            }
            finally
            {
                _isRetryingTransforms = false;
                RetryFailedTransformsCommand.NotifyCanExecuteChanged();
            }
        }

        private bool CanRetryFailedTransforms()
            => HasTransformFailures && IsRunning && !_isRetryingTransforms;

        /// <summary>
        /// Operator clicks "Retry" on a share-row that
        /// landed in <c>Failed</c>. A row whose outcome is unknown asks the
        /// operator first, since the guest may already have it. Then the row
        /// is re-armed and a share-queue refresh is published. No-op if the
        /// row is gone or no longer Failed.
        /// </summary>
        [RelayCommand]
        private void RetryShareRow(long rowId)
        {
            var eventId = _eventSession.CurrentEventId;
            if (string.IsNullOrEmpty(eventId) || rowId <= 0) return;
            try
            {
                var failed = _shareRepo.GetById(rowId);
                // A row that failed with "share_unknown" may already have reached the guest, so
                // the operator must confirm before it is re-sent; any other failure, or a row that
                // no longer exists, goes straight to the re-arm step.
                if (failed?.LastError == "share_unknown"
                    && !_confirm.Confirm(
                        "Send again?",
                        "The guest may already have it.",
                        "Send again",
                        true,
                        null))
                {
                    _log.LogInformation("RetryShareRow {RowId} not sent again (the operator said no)", rowId);
                    return;
                }
                // Re-arming returns false when the row is gone or no longer Failed, so a double
                // click or a race with the relay leaves the queue untouched.
                if (_shareRepo.RearmFailedRow(rowId, _time.GetUtcNow()))
                {
                    _log.LogInformation("RetryShareRow {RowId} re-armed for event {EventId}",
                        rowId, eventId);
                    _queuePublisher.Publish(eventId);
                    _shareRelayWaker.Wake();
                }
                else
                {
                    _log.LogDebug("RetryShareRow {RowId} no-op (row no longer in failed state)", rowId);
                }
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "RetryShareRow {RowId} threw for event {EventId}", rowId, eventId);
            }
        }

        /// <summary>
        /// Label for the "Test failed" tile, driven by the result's
        /// <c>failure_reason</c>. Lower-cased, lead-in-dashed.
        /// </summary>
        internal static string ConnectionTestLabel(string failureReason)
        {
            var reason = ConnectionTestReason(failureReason);
            // ConnectionTestReason always returns a non-empty sentence, so reason[0] and
            // reason[1..] cannot go out of range; only the first letter is lower-cased, giving
            // "Test failed — no usable connection to SysaVan cloud".
            return $"Test failed — {char.ToLowerInvariant(reason[0])}{reason[1..]}";
        }

        /// <summary>
        /// The rendered sentence matching a <c>failure_reason</c>, so the
        /// failure window and the tile speak the same language.
        /// </summary>
        internal static string ConnectionTestReason(string? failureReason) => failureReason switch
        {
            "offline" or "timeout" or "network error" or "transport error" or "connection too slow"
                => "No usable connection to SysaVan cloud",
            "not signed in" or "event not found" or "subscription required" or "forbidden"
                => "Check the event and subscription on the dashboard",
            _   => "Try again in a moment",
        };

        /// <summary>
        /// Copy the Gallery URL to the clipboard and flash visible
        /// feedback. When the clipboard write fails (rare) we log and
        /// leave the label unchanged so the operator can fall back to
        /// copying the on-screen text by hand.
        /// </summary>
        [RelayCommand]
        private async Task CopyGalleryUrlAsync()
        {
            if (string.IsNullOrEmpty(GalleryUrl)) return;
            // When the clipboard write fails, the copied flag is never set, so the label stays
            // unchanged.
            if (!_clipboard.TrySetText(GalleryUrl))
            {
                _log.LogWarning("Clipboard.SetText failed for Gallery URL");
                return;
            }
            GalleryUrlCopied = true;
            // The "copied" flag stays on for _copiedFeedback and then clears; resuming on the
            // captured context keeps the property change on the UI thread.
            await Task.Delay(_copiedFeedback).ConfigureAwait(true);
            GalleryUrlCopied = false;
        }

        /// <summary>
        /// Copy the Sharing Station URL to the clipboard and flash visible
        /// feedback — a mirror of <see cref="CopyGalleryUrlAsync"/>. When the
        /// clipboard write fails (rare) we log and leave the label unchanged so
        /// the operator can fall back to reading the on-screen text by hand.
        /// </summary>
        [RelayCommand]
        private async Task CopySharingStationUrlAsync()
        {
            if (string.IsNullOrEmpty(SharingStationUrl)) return;
            if (!_clipboard.TrySetText(SharingStationUrl))
            {
                _log.LogWarning("Clipboard.SetText failed for Sharing Station URL");
                return;
            }
            SharingStationUrlCopied = true;
            // Resuming on the captured context keeps the reset of the copied flag on the UI
            // thread.
            await Task.Delay(_copiedFeedback).ConfigureAwait(true);
            SharingStationUrlCopied = false;
        }

        public string? IpadAddress => _stationAddress?.Current;

        private void OnStationAddressChanged(object? sender, EventArgs e)
            => OnPropertyChanged(nameof(IpadAddress));

        /// <summary>
        /// Save the Gallery URL QR to a PNG on disk so the
        /// operator can drop it into a slideshow / print at larger fidelity
        /// than the on-screen preview supplies. We pick a sane default
        /// filename (event name when available, else event id) and ship the
        /// save dialog so they control where it lands.
        /// </summary>
        [RelayCommand]
        private void DownloadQr() => SaveQrPng(GalleryUrl, "qr", "Gallery URL");

        /// <summary>Save the Sharing Station URL QR to a PNG — a mirror of <see cref="DownloadQr"/>.</summary>
        [RelayCommand]
        private void DownloadSharingStationQr() => SaveQrPng(SharingStationUrl, "sharing-station-qr", "sharing station URL");

        private void SaveQrPng(string? url, string filePrefix, string what)
        {
            if (string.IsNullOrEmpty(url)) return;

            // 10 px/module gives a ~330 px PNG at 33 modules — comfortable for
            // print and screen.
            var bytes = _qr.RenderPng(url, moduleScale: 10);
            // A null or empty render is logged and stops the export before any save dialog is
            // shown.
            if (bytes is null || bytes.Length == 0)
            {
                _log.LogWarning("QR renderer returned empty bytes for the {What}", what);
                return;
            }

            var suggested = SafeQrFileName(filePrefix, _eventSession.CurrentEventId, EventNameDisplay);
            string? path;
            try { path = _saveDialog.PromptForSavePath(suggested, "PNG image (*.png)|*.png"); }
            catch (Exception ex) { _log.LogError(ex, "SaveFileDialog threw"); return; }
            // A null or empty path means the operator cancelled the dialog, so nothing is written.
            if (string.IsNullOrEmpty(path)) return;

            try
            {
                // Overwrites any existing file at the chosen path; a write failure is only logged.
                File.WriteAllBytes(path, bytes);
                _log.LogInformation("QR exported to {Path} ({Bytes} bytes)", path, bytes.Length);
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Failed to write QR PNG to {Path}", path);
            }
        }

        private static string SafeQrFileName(string prefix, string? eventId, string? eventName)
        {
            // Stem order: event name, then event id, then "qr-code"; whitespace-only values count
            // as missing.
            var stem = !string.IsNullOrWhiteSpace(eventName)
                ? eventName
                : (!string.IsNullOrWhiteSpace(eventId) ? eventId! : "qr-code");
            var invalid = System.IO.Path.GetInvalidFileNameChars();
            // Each character that is invalid in a file name becomes '_', so the length stays the
            // same; for example "A/B" with prefix "qr" gives "qr-A_B.png".
            Span<char> buf = stackalloc char[stem.Length];
            for (int i = 0; i < stem.Length; i++)
                buf[i] = Array.IndexOf(invalid, stem[i]) >= 0 ? '_' : stem[i];
            return $"{prefix}-{new string(buf)}.png";
        }

        // ---- Observer handlers (dispatcher invoke each) ------------------

        private void OnEventSessionStateChanged(object? sender, EventArgs e)
            => _uiInvoke.Invoke(ApplyEventSessionSnapshot);
        private void OnQueueObserverChanged(object? sender, QueueDepthSnapshot snapshot)
            => _uiInvoke.Invoke(() =>
            {
                // With no running event, a late snapshot from the observer would show another
                // event's counts, so every tile is zeroed instead.
                if (string.IsNullOrEmpty(_eventSession.CurrentEventId))
                {
                    UploadQueueDepth = 0;
                    ShareQueueDepth = 0;
                    FailedCount = 0;
                    ShareFailedCount = 0;
                }
                else
                {
                    UploadQueueDepth = snapshot.UploadActive;
                    ShareQueueDepth = snapshot.ShareActive;
                    FailedCount = snapshot.UploadFailed;
                    ShareFailedCount = snapshot.ShareFailed;
                }
                RefreshUploadRows();
                RefreshShareRows();
            });
        private void OnSubscriptionStatusChanged(object? sender, PropertyChangedEventArgs e)
        {
            // The dashboard's LapseBanner follows the live
            // subscription status rather than a value read once at Initialize(),
            // so it clears when the lapse clears mid-event.
            if (e.PropertyName != nameof(SubscriptionStatusService.IsLapsed)) return;
            _uiInvoke.Invoke(() => IsLapsed = _subscriptionStatus.IsLapsed);
        }

        /// <summary>A background refresh just rewrote the running event's
        /// Event-scoped data — re-hydrate the manifest-derived surfaces from the
        /// (now-updated) cache and re-render. Scoped to the hydrated event still
        /// running here (<see cref="EventRefreshApplied.EventId"/>).
        /// </summary>
        private void OnEventRefreshApplied(EventRefreshApplied applied)
            => _uiInvoke.Invoke(
                () =>
                {
                    var running = _eventSession.CurrentEventId;
                    // Acts only when the refresh is for the event still running and already
                    // hydrated here; a refresh for a stopped or replaced event is ignored.
                    if (running is null
                        || !string.Equals(running, applied.EventId, StringComparison.Ordinal)
                        || !string.Equals(_hydratedEventId, running, StringComparison.Ordinal))
                        return;
                    // Fire-and-forget: the handler returns at once; the rehydrate reports its own
                    // print-card failures.
                    _ = RehydrateRunningEventAsync(running);
                });

        private async Task RehydrateRunningEventAsync(string eventId)
        {
            // HydrateManifestAsync reads the (now-updated) cache and publishes the
            // manifest-derived properties.
            await HydrateManifestAsync(eventId).ConfigureAwait(false);
            // RefreshPrintCard mutates UI-bound observables, so it runs on the UI
            // thread, after the manifest hydrate above.
            await _uiInvoke.Invoke(() =>
            {
                try
                {
                    RefreshPrintCard();
                }
                catch (Exception ex)
                {
                    _log.LogWarning(
                        ex,
                        "Dashboard: refreshing the print card after a refresh of {EventId} threw",
                        eventId);
                }
            }).ConfigureAwait(false);
        }

        /// <summary>The live Event-refresh status changed — re-render the
        /// dashboard's config-update message so the operator sees it at once
        /// (syncing → updated / failed) rather than waiting on the next poll.</summary>
        private void OnEventRefreshStatusChanged(EventRefreshStatus status)
            => _uiInvoke.Invoke(ShowEventRefreshStatus);

        /// <summary>Renders the live Event-refresh status for the event the
        /// Dashboard surfaces through <see cref="EventRefreshLine.Of"/>, then
        /// publishes it.</summary>
        private void ShowEventRefreshStatus()
            => RefreshNotice = EventRefreshLine.Of(
                _eventRefresh?.Status,
                _eventSession.CurrentEventId,
                _eventSession.CurrentRunSessionId,
                _time.LocalTimeZone);

        /// <summary>Reads the current <see cref="EventSessionState"/> from its
        /// getters and pushes the values into bound observables. Runs only on
        /// the UI thread.</summary>
        private void ApplyEventSessionSnapshot()
        {
            var eventId = _eventSession.CurrentEventId;

            // The order matters: IsEventPaused depends on HasActiveEventSession and IsRunning on
            // both, so a stopped event is neither paused nor running.
            HasActiveEventSession = eventId is not null;
            IsEventPaused = HasActiveEventSession && _eventSession.IsPaused;
            IsRunning     = HasActiveEventSession && !IsEventPaused;
            RefreshCarryoverFinishing();
            // Runs unconditionally — a pause / resume also lands here —
            // so the message tracks the status observer's latest reading.
            ShowEventRefreshStatus();

            if (eventId is null)
            {
                // Remember the event being stopped, captured before the watch
                // folder cache and the hydrated event id are cleared below.
                if (_hydratedEventId is not null && _currentWatchFolderCache is not null)
                {
                    _stoppedEventId = _hydratedEventId;
                    _stoppedWatchFolder = _currentWatchFolderCache;
                    _stoppedEventName = EventNameDisplay;
                    _stoppedWasCapture = ShowsCameraSettings;
                }
                ResetEventScopedFields();
                // EventNameDisplay doubles as the "stopped" label's event-name
                // line; ResetEventScopedFields() just cleared it, so restore the
                // stopped event's name.
                EventNameDisplay = _stoppedEventName ?? string.Empty;
                _currentWatchFolderCache = null;
                OnPropertyChanged(nameof(WatchFolderPath));
                _hydratedEventId = null;
                StartNotice = null;
                _startLine?.Set(null);
                // With no running event, the poll timer is switched off, and StartEventCommand
                // re-evaluates whether it can run.
                EnsurePollTimer(running: false);
                StartEventCommand.NotifyCanExecuteChanged();
                return;
            }

            // Ordinal comparison against the last hydrated id: a pause or resume of the same event
            // skips the reset and keeps the screen's state.
            var newEvent = !string.Equals(_hydratedEventId, eventId, StringComparison.Ordinal);
            if (newEvent)
            {
                ResetEventScopedFields();
                // A different event is now running — forget the stopped one.
                _stoppedEventId = null;
                _stoppedWatchFolder = null;
                _stoppedEventName = null;
                _stoppedWasCapture = false;
                // A NEW event is now running, so any "Event stopped." from the
                // event before it no longer applies — clear the residual stop line.
                OperationErrorMessage = null;
                _hydratedEventId = eventId;
            }

            _currentWatchFolderCache = _eventSession.CurrentWatchFolder;
            OnPropertyChanged(nameof(WatchFolderPath));
            RefreshFolderCopyLines();

            // The current queue snapshot is read right away instead of waiting for the next
            // observer event, so a new event shows its depths at once.
            var snapshot = _queueObserver.Current;
            UploadQueueDepth   = snapshot.UploadActive;
            ShareQueueDepth    = snapshot.ShareActive;
            FailedCount        = snapshot.UploadFailed;
            ShareFailedCount   = snapshot.ShareFailed;
            UpdateEventNameDisplay();
            EnsurePollTimer(running: true);
            RefreshUploadRows();
            RefreshShareRows();
            RefreshTransformCounts();
            if (newEvent)
            {
                // Fire-and-forget hydrate from the local cache.
                _ = HydrateManifestAsync(eventId);
            }
        }

        private void ResetEventScopedFields()
        {
            UploadQueueDepth   = 0;
            ShareQueueDepth    = 0;
            FailedCount        = 0;
            ShareFailedCount   = 0;
            UploadedCount      = 0;
            AnyUploaded        = false;
            AnyShareSent       = false;
            // The pill strip's counts belong to the event that was running. Also
            // The single warning line renders regardless of
            // ShowTransformCounts, so it must clear here or a stale banner
            // shows on the next event's screen.
            TransformedCount   = 0;
            TransformingCount  = 0; // The still-transforming remainder.
            TransformFailedCount = 0;
            ShowTransformCounts = false;
            _transformingKinds  = null; // The previous event's tally — forget it.
            TransformRetryWarning = string.Empty;
            _isRetryingTransforms = false;
            ShowPrintCard           = false;
            _printingManifest       = null;
            ShowsCameraSettings     = false;
            AutoPrintLine           = string.Empty;
            PrintLimitLine          = string.Empty;
            // Starts as true for each event until that event's hydrate says otherwise.
            LiveGalleryEnabled      = true;
            PrintQueuedCount        = 0;
            PrintFailedCount        = 0;
            PrintCountLine        = string.Empty;
            PrintOfflineCount       = 0; // Dashboard Printing card — offline partition.
            _printersSeenThisEvent.Clear(); // Dashboard Printing card — new event starts fresh.
            // Restarts the offline sweep cadence so the new event's first sweep does not inherit
            // the old tick count.
            _printPollTick          = 0; // Dashboard Printing card — carried-offline sweep cadence.
            PrintCardFooter         = string.Empty; // Dashboard Printing card — the sweep's footer lines.
            IsPrintingOpen          = false;
            PrintPhotos.Reset();
            SelectedPrinterRow      = null;
            IsWaitingPaneSelected   = false;
            HasPrinterRows          = false;
            PrintPrinterRows.Clear();
            PrintWaitingJobs.Clear();
            PrintWaitingCount = 0;
            _printJobNameCache.Clear(); // Dashboard print visibility — a new event starts empty.
            _printAgainPressedAt.Clear(); // Dashboard print visibility — a new event starts with nothing in flight.
            _printThumbnails.Clear();
            UploadRows.Clear();
            ShareRows.Clear();
            TransformRows.Clear();
            ResetEventPage();
            IsWatchFolderMissing   = false;
            GalleryUrl             = string.Empty;
            SharingStationUrl      = string.Empty;
            GalleryQrCode          = null;
            SharingStationQrCode   = null;
            // The previous event's test result is
            // out of the new event's session — wipe it and the
            // session-scoped staleness flag so the new event
            // measures its own link.
            _throughput.ClearTestResult();
            // Marked stale, so the new event shows "Not tested" until it runs its own measurement.
            _isUploadSpeedStale        = true;
            UploadSpeedMbps            = 0d;
            UploadSpeedMbpsDisplay     = "—";
            UploadSpeedSubtext         = "Not tested";
            // Don't carry a previous event's "Test failed — …" result.
            ConnectionTestStatus       = string.Empty;
            LastConnectionTestFailed   = false;
            // Event-scoped operator controls: the Configure menu resets and the
            // event title clears. Then cancel the prior event's in-flight manifest
            // hydrate so its apply doesn't write stale values into the next event's
            // surface.
            IsMoreOpen             = false;
            Context                = null;
            EventNameDisplay       = string.Empty;
            // Cancelling can race with disposal of the token source; ObjectDisposedException is
            // swallowed because a disposed hydrate has nothing left to cancel.
            try { _hydrateCts?.Cancel(); } catch (ObjectDisposedException) { /* concurrently disposed */ }
        }

        private void UpdateEventNameDisplay()
        {
            // Context may still be null for an event this ViewModel already saw
            // start, so fall back to a non-Context source:
            //   1. Context.SelectedEvent.Name  — the event's name.
            //   2. live event id               — stand-in until Context is set.
            //   3. empty.
            var ctxName = Context?.SelectedEvent?.Name;
            if (!string.IsNullOrWhiteSpace(ctxName))
            {
                EventNameDisplay = ctxName;
                return;
            }

            var eventId = _eventSession.CurrentEventId;
            if (!string.IsNullOrWhiteSpace(eventId))
            {
                EventNameDisplay = eventId;
                return;
            }

            EventNameDisplay = string.Empty;
        }

        /// <summary>Content fingerprint: "id:status" per row, in the list's
        /// order, so a same-count churn (one claimed, one done) still perturbs
        /// the signature.</summary>
        private static string UploadRowsSignature(IReadOnlyList<UploadQueueRow> rows)
            => string.Join(',', rows.Select(r =>
                r.Id.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":"
                + ((int)r.Status).ToString(System.Globalization.CultureInfo.InvariantCulture)));

        /// <summary>Content fingerprint of the can't-open panel rows:
        /// one file path per line.</summary>
        private static string CantOpenSignature(IReadOnlyList<CantOpenFile> files)
            => string.Join('\n', files.Select(static file => file.Path));

        private void RefreshShareRows()
        {
            var eventId = _eventSession.CurrentEventId;
            if (string.IsNullOrEmpty(eventId))
            {
                ShareRows.Clear();
                // With no event, the sending flag is cleared too, so the tiles cannot show a send
                // in progress.
                _anyShareRowSending = false;
                RefreshTiles();
                return;
            }

            IReadOnlyList<ShareQueueRow> active;
            IReadOnlyList<ShareQueueRow> failedNewest;
            try
            {
                const int windowSize = 50;
                active = _shareRepo.ListActive(eventId, windowSize);

                // Headline is a badge count of rows the operator must act on; cap 'newest-first' window so a sustained failure burst can't grow ShareRows without bound.
                var failedCap = Math.Max(5, windowSize - active.Count);
                failedNewest = _shareRepo.ListFailed(eventId, failedCap);

                AnyShareSent = _shareRepo.HasSent(eventId);
                ShareSentCount = _shareRepo.CountSent(eventId);
                // The sending flag comes only from the active window; a row beyond the first 50 is
                // not counted.
                _anyShareRowSending = active.Any(r => r.Status == ShareQueueStatus.Sending);
            }
            catch (Exception ex)
            {
                _log.LogError(ex,
                    "Share ListActive/ListFailed threw for event {EventId}",
                    eventId);
                // On a repository error, the rows from the previous successful refresh stay on
                // screen.
                return;
            }

            // Order by status bucket but preserve ListActive's order within each
            // bucket: Sending → WaitingUpload → WaitingAi → Queued, then the
            // Failed window.
            var sorted = new List<ShareQueueRow>(active.Count + failedNewest.Count);
            // A stable pass per status keeps ListActive's order within each bucket; a status other
            // than these four is not listed.
            void AppendBucket(ShareQueueStatus status)
            {
                for (var i = 0; i < active.Count; i++)
                {
                    if (active[i].Status == status) sorted.Add(active[i]);
                }
            }
            AppendBucket(ShareQueueStatus.Sending);
            AppendBucket(ShareQueueStatus.WaitingUpload);
            AppendBucket(ShareQueueStatus.WaitingAi);
            AppendBucket(ShareQueueStatus.Queued);
            for (var i = 0; i < failedNewest.Count; i++) sorted.Add(failedNewest[i]);

            // The collection is rebuilt on every refresh rather than diffed, so selection in the
            // list is not preserved.
            ShareRows.Clear();
            for (var i = 0; i < sorted.Count; i++)
            {
                ShareRows.Add(ShareRowViewModel.FromShareQueueRow(sorted[i]));
            }
            RefreshTiles();
        }

        /// <summary>
        /// When none of the projected printers has been seen this event, all
        /// projections are shown. Otherwise only the printers seen this event
        /// are shown, plus any that is printing right now.
        /// </summary>
        private static List<PrinterProjection> VisiblePrinters(
            List<PrinterProjection> projections,
            IReadOnlySet<string> seen)
        {
            // When no printer has been seen this event yet, the full list is shown so the card is
            // not blank at the start of the event.
            if (!projections.Any(p => seen.Contains(p.WindowsPrinterName)))
                return projections;
            // A printer that is printing now stays visible even if it was not seen this event.
            return projections.Where(p => seen.Contains(p.WindowsPrinterName) || p.NowPrinting is not null).ToList();
        }

    /// <summary>
    /// Exactly one of these flags is true while the panel is open in that state; all three are
    /// false when the window is Closed.
    /// </summary>
    public bool IsSpeedTestTesting => SpeedTestWindow == SpeedTestWindow.Testing;
    public bool IsSpeedTestResult => SpeedTestWindow == SpeedTestWindow.Result;
    public bool IsSpeedTestFailed => SpeedTestWindow == SpeedTestWindow.Failed;

    [RelayCommand]
    private void CloseSpeedTest()
    {
        // The close button does nothing during a running test, so the operator must use cancel to
        // stop it.
        if (SpeedTestWindow != SpeedTestWindow.Testing)
        {
            SpeedTestWindow = SpeedTestWindow.Closed;
        }
    }

    [RelayCommand]
    private void CancelSpeedTest()
    {
        // The window is closed before the command is cancelled, so a result or failure that
        // arrives late finds the window no longer in Testing and leaves it closed.
        SpeedTestWindow = SpeedTestWindow.Closed;
        TestUploadSpeedCommand.Cancel();
    }

    private void ShowSpeedTestResult(double mbps)
    {
        SpeedTestMbps = MbpsDisplay(mbps);
        // The time comes from the injected clock, converted to its local zone, so a test shows for
        // example "Tested at 3:07 PM" in invariant culture.
        var localTest = TimeZoneInfo.ConvertTime(_time.GetUtcNow(), _time.LocalTimeZone);
        SpeedTestTestedAt = $"Tested at {localTest.ToString("h:mm tt", CultureInfo.InvariantCulture)}";
        // The state moves to Result only from Testing; if the operator cancelled meanwhile, the
        // values are still stored but the panel stays closed.
        if (SpeedTestWindow == SpeedTestWindow.Testing) SpeedTestWindow = SpeedTestWindow.Result;

    }

    private void ShowSpeedTestFailure(string failureReason)
    {
        SpeedTestProblem = ConnectionTestReason(failureReason);
        // As with the result, a failure only shows if the test is still on screen.
        if (SpeedTestWindow == SpeedTestWindow.Testing) SpeedTestWindow = SpeedTestWindow.Failed;

    }

    private void ResetSpeedTest()
    {
        SpeedTestWindow = SpeedTestWindow.Closed;
        // The cancel is only sent while a connection test is in progress.
        if (IsTestingConnection) TestUploadSpeedCommand.Cancel();

    }
    }
}
