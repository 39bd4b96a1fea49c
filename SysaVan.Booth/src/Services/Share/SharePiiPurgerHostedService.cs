/*
 * Periodically deletes share queue rows whose retention has elapsed, with separate windows for
 * sent and failed rows, as a background loop started and stopped by the host. StartAsync launches
 * RunAsync once on a thread-pool task driven by a private cancellation source; RunAsync purges
 * immediately and then on each PeriodicTimer tick of the configured interval. StopAsync and
 * DisposeAsync both cancel that source and wait for the loop, DisposeAsync for at most two seconds
 * before disposing the source. After any purge that removed rows, the upload queue publisher is
 * notified for the current event, if one is set.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Services.EventSession;
using SysaVan.Booth.Services.Storage;
using SysaVan.Booth.Services.Upload;

namespace SysaVan.Booth.Services.Share;

public sealed class SharePiiPurgerHostedService : IHostedService, IAsyncDisposable
{
    public const int DefaultSentRetentionDays = 30;
    public const int DefaultFailedRetentionDays = 90;
    public const int DefaultPurgeIntervalHours = 24;

    private readonly IShareQueueRepository _repo;
    private readonly IUploadQueuePublisher _publisher;
    private readonly IEventSessionService _session;
    private readonly ILogger<SharePiiPurgerHostedService> _log;
    private readonly TimeProvider _time;
    private readonly TimeSpan _sentRetention;
    private readonly TimeSpan _failedRetention;
    private readonly TimeSpan _purgeInterval;
    private readonly CancellationTokenSource _stopCts = new();

    private Task? _runner;

    /// <summary>
    /// Each setting is read as a nullable int, so an absent key falls back to its default; for
    /// example SentDays=7 gives a seven-day sent window.
    /// </summary>
    public SharePiiPurgerHostedService(
        IShareQueueRepository repo,
        IUploadQueuePublisher publisher,
        IEventSessionService session,
        IConfiguration configuration,
        ILogger<SharePiiPurgerHostedService> log,
        TimeProvider time)
        : this(repo, publisher, session, log, time,
               TimeSpan.FromDays(configuration.GetValue<int?>("Share:Retention:SentDays") ?? DefaultSentRetentionDays),
               TimeSpan.FromDays(configuration.GetValue<int?>("Share:Retention:FailedDays") ?? DefaultFailedRetentionDays),
               TimeSpan.FromHours(configuration.GetValue<int?>("Share:Retention:PurgeIntervalHours") ?? DefaultPurgeIntervalHours))
    {
    }

    internal SharePiiPurgerHostedService(
        IShareQueueRepository repo,
        IUploadQueuePublisher publisher,
        IEventSessionService session,
        ILogger<SharePiiPurgerHostedService> log,
        TimeProvider time,
        TimeSpan sentRetention,
        TimeSpan failedRetention,
        TimeSpan purgeInterval)
    {
        _repo = repo;
        _publisher = publisher;
        _session = session;
        _log = log;
        _time = time;
        // Zero or negative values also fall back to the defaults, e.g. FailedDays=0 gives 90 days,
        // so each cutoff lies strictly before now.
        _sentRetention = sentRetention > TimeSpan.Zero ? sentRetention : TimeSpan.FromDays(DefaultSentRetentionDays);
        _failedRetention = failedRetention > TimeSpan.Zero ? failedRetention : TimeSpan.FromDays(DefaultFailedRetentionDays);
        _purgeInterval = purgeInterval > TimeSpan.Zero ? purgeInterval : TimeSpan.FromHours(DefaultPurgeIntervalHours);
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // A second StartAsync call keeps the existing runner instead of starting a parallel loop.
        if (_runner is not null)
        {
            return Task.CompletedTask;
        }

        _log.LogInformation(
            "SharePiiPurger starting; sentRetention={SentRetention} failedRetention={FailedRetention} interval={Interval}",
            _sentRetention, _failedRetention, _purgeInterval);

        // Passing CancellationToken.None means the startup token cannot cancel the loop; only
        // _stopCts stops it.
        _runner = Task.Run(() => RunAsync(_stopCts.Token), CancellationToken.None);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _log.LogInformation("SharePiiPurger stopping");
        try
        {
            // Cancel throws ObjectDisposedException once DisposeAsync has disposed the source, in
            // which case the loop has already been stopped or abandoned.
            _stopCts.Cancel();
        }
        catch (ObjectDisposedException)
        {
            return;
        }

        if (_runner is null)
        {
            return;
        }

        try
        {
            // Waiting is bounded by the host's stop token; a cancelled wait or a cancelled runner
            // is swallowed, and any other fault is only logged.
            await _runner.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "SharePiiPurger runner faulted during stop");
        }
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            _stopCts.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        if (_runner is not null)
        {
            try
            {
                // Disposal waits at most two seconds; a runner still busy after that keeps running
                // while the source is disposed beneath it.
                await _runner.WaitAsync(TimeSpan.FromSeconds(2), CancellationToken.None).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                _log.LogWarning("SharePiiPurger runner did not exit within dispose budget; orphaning");
            }
            catch
            {
                // ignored: best-effort teardown
            }
        }

        _stopCts.Dispose();
    }

    private async Task RunAsync(CancellationToken ct)
    {
        // The first purge runs right away at start-up rather than after a full interval.
        await TickAsync(ct).ConfigureAwait(false);

        // The timer follows the injected TimeProvider's clock; WaitForNextTickAsync throws
        // OperationCanceledException once ct is cancelled, which ends the loop.
        using var timer = new PeriodicTimer(_purgeInterval, _time);
        try
        {
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                await TickAsync(ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // expected
        }
    }

    /// <summary>
    /// Does all its work synchronously and returns a completed task.
    /// </summary>
    private Task TickAsync(CancellationToken ct)
    {
        try
        {
            var now = _time.GetUtcNow();
            // Cutoffs are now minus each window; with the defaults, sent rows are compared against
            // now minus 30 days and failed rows against now minus 90 days, and the repository's
            // purge methods decide which rows fall before them.
            var sentCutoff = now - _sentRetention;
            var failedCutoff = now - _failedRetention;

            var sentCount = _repo.PurgeSent(sentCutoff);
            var failedCount = _repo.PurgeFailed(failedCutoff);

            if (sentCount + failedCount > 0)
            {
                _log.LogInformation(
                    "SharePiiPurger: purged {SentCount} sent + {FailedCount} failed rows older than retention (sentCutoff={SentCutoff:o}, failedCutoff={FailedCutoff:o})",
                    sentCount, failedCount, sentCutoff, failedCutoff);
            }
            else
            {
                _log.LogDebug(
                    "SharePiiPurger: no rows older than retention (sentCutoff={SentCutoff:o}, failedCutoff={FailedCutoff:o})",
                    sentCutoff, failedCutoff);
            }

            var evt = _session.CurrentEventId;
            // The publisher is told only when at least one row was removed and an event is
            // current.
            if (sentCount + failedCount > 0 && evt is not null)
            {
                _publisher.Publish(evt);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation during shutdown propagates; any other error is logged and the next tick
            // tries again.
            throw;
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "SharePiiPurger tick threw -- continuing");
        }

        return Task.CompletedTask;
    }
}
