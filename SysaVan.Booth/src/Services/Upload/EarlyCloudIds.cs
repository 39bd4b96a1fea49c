using System.Data.Common;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using SysaVan.Booth.Models;
using SysaVan.Booth.Services.Media;
using SysaVan.Booth.Services.Storage;

namespace SysaVan.Booth.Services.Upload;

/// <summary>
/// A freshly-shot capture asks for its cloud identifier right away,
/// whenever the queue is allowed to drain, instead of on its own
/// turn, and keeps the id on its upload row.
///
/// Errors are logged here; the row's upload asks again at its turn.
/// </summary>
public sealed class EarlyCloudIds(
    IMediaFeedSignal feed, IUploadEngineGate gate, IUploadQueueRepository uploads, UploadUrlAsks uploadUrls, ILogger<EarlyCloudIds> log) : IHostedService, IDisposable
{
    private readonly CancellationTokenSource _stopping = new();

    /// <summary>
    /// The last ask kicked off.
    /// </summary>
    internal Task Asked { get; private set; } = Task.CompletedTask;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        feed.Added += OnAdded;
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        feed.Added -= OnAdded;
        _stopping.Cancel();
        return Task.CompletedTask;
    }

    public void Dispose() => _stopping.Dispose();

    /// <summary>
    /// The identifier a presigned asset names, whether it was made for
    /// this payload or reused for it. Null when the server didn't name
    /// one.
    /// </summary>
    internal static string? IdOf(PresignResult result)
    {
        // Both a fresh presign and a reused upload name an id. Any other result gives null.
        var id = result switch
        {
            PresignResult.Ok ok => ok.Response.CloudMediaId,
            PresignResult.AlreadyUploaded reused => reused.CloudMediaId,
            _ => null,
        };
        // An empty id is treated the same as no id, so an empty string is never stored.
        return string.IsNullOrEmpty(id) ? null : id;
    }

    /// <summary>
    /// Keeps an ask's identifier on the row, where the drain reads it
    /// like any other.
    /// </summary>
    internal static void Keep(IUploadQueueRepository uploads, UploadQueueRow row, PresignResult result, ILogger log)
    {
        // Rows that aren't captures are skipped, as are results that name no id, so the stored id
        // is left untouched.
        if (row.CaptureKind is null ||
            IdOf(result) is not { } cloudMediaId)
        {
            return;
        }

        try
        {
            uploads.SetUploadUrlMediaId(row.EventId, row.LocalMediaKey, cloudMediaId);
        }
        catch (DbException ex)
        {
            log.LogWarning(ex, "Capture: couldn't keep {LocalMediaKey}'s upload-url id; its upload goes on", row.LocalMediaKey);
        }
    }

    private void OnAdded(MediaAddedEvent added)
    {
        if (added.CaptureKind is null)
        {
            // Only captures ask early.
            return;
        }

        try
        {
            var ct = _stopping.Token;
            // Each capture runs on the thread pool, so the feed's raiser isn't blocked. Only the
            // most recent task is kept, so earlier ones aren't tracked.
            Asked = Task.Run(() => AskAsync(added.EventId, added.LocalMediaKey, ct), CancellationToken.None);
        }
        catch (ObjectDisposedException)
        {
            // The process is on its way down.
        }
    }

    private async Task AskAsync(string eventId, string localMediaKey, CancellationToken ct)
    {
        try
        {
            // When draining isn't allowed, no ask is made at all. The row's own upload fetches its
            // id later.
            if (!gate.IsDrainingAllowed(out var reason, out _))
            {
                log.LogDebug("Capture: no early upload-url for {LocalMediaKey} ({Reason}); its upload asks at its turn", localMediaKey, reason);
                return;
            }

            var row = uploads.TryGetByEventAndKey(eventId, localMediaKey);
            // The row is re-read because it may have been purged, or finished, between the event
            // and this task.
            if (row?.CaptureKind is null || row.Status == UploadQueueStatus.Succeeded)
            {
                // Purged, or the drain beat the ask to it.
                return;
            }

            // The answer may be one that the row's own upload already has in flight. Shared tells
            // the two cases apart.
            var answer = await uploadUrls.AskAsync(row, ct).ConfigureAwait(false);

            var result = answer.Result;
            if (result is null)
            {
                // The answer resolved nothing — the drain asks at its turn.
                log.LogWarning("Capture: the upload-url in flight for {LocalMediaKey} got no answer; its upload asks at its turn", localMediaKey);
                return;
            }

            var cloudMediaId = IdOf(result);
            if (cloudMediaId is null)
            {
                // No id named — the drain asks at its turn.
                log.LogWarning("Capture: the early upload-url for {LocalMediaKey} gave no id ({Result}); its upload asks at its turn", localMediaKey, result);
                return;
            }

            // Unlike Keep, a database error here is caught by the broad handler below and only
            // logged.
            uploads.SetUploadUrlMediaId(row.EventId, row.LocalMediaKey, cloudMediaId);
            if (answer.Shared)
            {
                log.LogInformation("Capture: {LocalMediaKey} has its cloud id {CloudMediaId} from its upload's upload-url, in flight", localMediaKey, cloudMediaId);
            }
            else
            {
                log.LogInformation("Capture: {LocalMediaKey} has its cloud id {CloudMediaId} from the early upload-url", localMediaKey, cloudMediaId);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // The drain's own ask is still there for the row.
            log.LogWarning(ex, "Capture: the early upload-url for {LocalMediaKey} failed; its upload asks at its turn", localMediaKey);
        }
    }
}
