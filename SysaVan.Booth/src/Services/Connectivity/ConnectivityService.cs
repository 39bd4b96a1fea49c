using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace SysaVan.Booth.Services.Connectivity;

/// <summary>
/// Probes the cloud's health route every <c>Connectivity:ProbeIntervalSeconds</c> (15 s by
/// default) and on demand, and raises <see cref="Changed"/> when reachability flips. Starts
/// offline until the first probe answers.
/// </summary>
public sealed class ConnectivityService : IConnectivityProvider, IHostedService, IAsyncDisposable
{
    public const int DefaultProbeIntervalSeconds = 15;

    private readonly IHealthApiClient _health;
    private readonly ILogger<ConnectivityService> _log;
    private readonly TimeSpan _interval;
    private readonly CancellationTokenSource _stopCts = new();
    private volatile bool _isOnline;
    private Task? _runner;

    public ConnectivityService(IHealthApiClient health, IConfiguration configuration, ILogger<ConnectivityService> log)
    {
        _health = health;
        _log = log;
        _interval = TimeSpan.FromSeconds(Math.Max(1,
            configuration.GetValue<int?>("Connectivity:ProbeIntervalSeconds") ?? DefaultProbeIntervalSeconds));
    }

    public bool IsOnline => _isOnline;

    public event EventHandler? Changed;

    public async Task<bool> ProbeNowAsync(CancellationToken cancellationToken)
    {
        var reachable = await _health.PingAsync(cancellationToken).ConfigureAwait(false);
        if (reachable != _isOnline)
        {
            _isOnline = reachable;
            _log.LogInformation("Cloud is now {State}", reachable ? "reachable" : "unreachable");
            Changed?.Invoke(this, EventArgs.Empty);
        }
        return reachable;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _runner ??= Task.Run(() => RunAsync(_stopCts.Token), CancellationToken.None);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        try { _stopCts.Cancel(); } catch (ObjectDisposedException) { return; }
        if (_runner is null) return;
        try { await _runner.WaitAsync(cancellationToken).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync(CancellationToken.None).ConfigureAwait(false);
        _stopCts.Dispose();
    }

    private async Task RunAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(_interval);
        try
        {
            do
            {
                try { await ProbeNowAsync(ct).ConfigureAwait(false); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _log.LogWarning(ex, "Connectivity probe threw -- next tick retries");
                }
            }
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false));
        }
        catch (OperationCanceledException) { }
    }
}
