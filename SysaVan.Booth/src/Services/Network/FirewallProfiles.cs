#pragma warning disable CA1416 // COM, Windows only; a machine without it answers null

using System.Runtime.InteropServices;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace SysaVan.Booth.Services.Network;

/// <summary>The network profiles in force: 0x1 Domain, 0x2 Private, 0x4 Public; null when unknown.</summary>
public interface IFirewallProfileReader
{
    int? ReadCurrentProfileTypes();
}

/// <summary>The Windows Firewall's current profile types (HNetCfg.FwPolicy2.CurrentProfileTypes).</summary>
public sealed class ComFirewallProfileReader : IFirewallProfileReader
{
    private readonly ILogger<ComFirewallProfileReader> _log;

    public ComFirewallProfileReader(ILogger<ComFirewallProfileReader> log) => _log = log;

    public int? ReadCurrentProfileTypes()
    {
        // No firewall COM class (not Windows) gives a null type and no answer.
        var type = Type.GetTypeFromProgID("HNetCfg.FwPolicy2", throwOnError: false);
        if (type is null) return null;
        object? policy = null;
        try
        {
            policy = Activator.CreateInstance(type);
            if (policy is null) return null;
            dynamic firewall = policy;
            return (int)firewall.CurrentProfileTypes;
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Network profile: the firewall's profile can't be read");
            return null;
        }
        finally
        {
            if (policy is not null && Marshal.IsComObject(policy)) Marshal.FinalReleaseComObject(policy);
        }
    }
}

/// <summary>Whether Windows has the booth's network as Public, which blocks guests' devices (NetworkProfileMonitorService).</summary>
public interface INetworkProfileProvider
{
    bool IsPublicProfileActive { get; }

    /// <summary>Windows' page where the operator switches the network to Private.</summary>
    string NetworkSettingsUri { get; }

    /// <summary>Raised when <see cref="IsPublicProfileActive"/> flips; off the UI thread.</summary>
    event EventHandler? Changed;
}

/// <summary>
/// Reads the profile at start, on every network change, and every <see cref="PollInterval"/>
/// (a profile switch in Settings raises no address change).
/// </summary>
public sealed class NetworkProfileMonitorService : BackgroundService, INetworkProfileProvider
{
    private const int PublicProfile = 0x4;
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(15);

    private readonly IFirewallProfileReader _reader;
    private readonly ILogger<NetworkProfileMonitorService> _log;
    private readonly SemaphoreSlim _wake = new(0, 1);
    private int _isPublic;

    public NetworkProfileMonitorService(IFirewallProfileReader reader, ILogger<NetworkProfileMonitorService> log)
    {
        _reader = reader;
        _log = log;
    }

    public bool IsPublicProfileActive => Volatile.Read(ref _isPublic) == 1;

    public string NetworkSettingsUri => "ms-settings:network-status";

    public event EventHandler? Changed;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += OnNetworkChanged;
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                Refresh();
                try { await _wake.WaitAsync(PollInterval, stoppingToken).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }
        finally
        {
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= OnNetworkChanged;
        }
    }

    internal void Refresh()
    {
        // An unknown profile reads as not public: the warning shows only on a known Public.
        var isPublic = _reader.ReadCurrentProfileTypes() is { } mask && (mask & PublicProfile) != 0 ? 1 : 0;
        if (Interlocked.Exchange(ref _isPublic, isPublic) == isPublic) return;
        _log.LogInformation("Network profile: public={Public}", isPublic == 1);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void OnNetworkChanged(object? sender, EventArgs e)
    {
        try { _wake.Release(); } catch (SemaphoreFullException) { }
    }
}
