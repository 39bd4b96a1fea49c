using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using SysaVan.Booth.Services.Media;

namespace SysaVan.Booth.Services.Imaging;

/// <summary>
/// Stamps each new item the moment it lands while the trial is on, so the
/// stamped copy already exists by the time a guest asks for it.
/// </summary>
public sealed class TrialStampWarmer : IHostedService
{
    private readonly IMediaFeedSignal _feed;
    private readonly ITrialWatermarkState _trial;
    private readonly ITrialStampService _stamps;

    public TrialStampWarmer(IMediaFeedSignal feed, ITrialWatermarkState trial, ITrialStampService stamps)
    {
        _feed = feed;
        _trial = trial;
        _stamps = stamps;
    }

    /// <summary>
    /// Subscribing only from start means items added before the host starts are not warmed here;
    /// they are stamped on first request.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        _feed.Added += OnAdded;
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _feed.Added -= OnAdded;
        return Task.CompletedTask;
    }

    private void OnAdded(MediaAddedEvent added)
    {
        // Only a trial instance stamps.
        if (_trial.IsOn)
        {
            // Fire-and-forget: GetOrCreateAsync does not cancel Task.Run, so a
            // stamp it has started runs to completion; the handler stays O(1).
            _ = _stamps.GetOrCreateAsync(added.EventId, added.LocalMediaKey, added.FilePath, added.ContentType, CancellationToken.None);
        }
    }
}
