using System.Net;
using System.Net.Sockets;
using SysaVan.Booth.Services.Network;

namespace SysaVan.Booth.Services.Diagnostics;

/// <remarks>
/// Ports 8080 to 8090: a busy 8080 is not a defect, and the answer proves that a
/// port on this host's LAN address accepts connections. It says nothing about an
/// iPad: a guest network can isolate clients from the host, and only pairing with
/// an iPad proves that last hop.
/// </remarks>
internal sealed class LocalAddressCheck
{
    public const string Step = "Address for iPads";

    // The Public firewall profile bit, 0x04.
    internal const int PublicProfile = 4;

    public const int FirstPort = 8080;
    public const int LastPort = 8090;

    private readonly INetworkAddressProvider _lan;
    private readonly IFirewallProfileReader _profiles;
    private readonly Func<FirewallRule> _firewallRule;
    private readonly Func<IPAddress, int, CancellationToken, Task<bool>> _listenAndAnswer;

    public LocalAddressCheck(
        INetworkAddressProvider lan,
        IFirewallProfileReader profiles,
        Func<FirewallRule> firewallRule,
        Func<IPAddress, int, CancellationToken, Task<bool>> listenAndAnswer)
    {
        _lan = lan;
        _profiles = profiles;
        _firewallRule = firewallRule;
        _listenAndAnswer = listenAndAnswer;
    }

    public async Task<HardwareCheckStep> RunAsync(CancellationToken ct)
    {
        var address = _lan.GetPreferredLanAddress();
        if (address is null)
        {
            return HardwareCheckStep.Failed(Step, "The PC has no LAN address: connect it to the booth's Wi-Fi");
        }

        // Windows can decide the booth's Wi-Fi is a public network, and the rule
        // is inert on a Public profile: every iPad hangs silently.
        if (_profiles.ReadCurrentProfileTypes() is { } profiles && (profiles & PublicProfile) != 0)
        {
            return HardwareCheckStep.Failed(Step,
                $"{address}: Windows has this network as Public, which blocks iPads. Set it to Private");
        }

        var rule = _firewallRule();
        if (rule.State == FirewallRuleState.Off)
        {
            return HardwareCheckStep.Failed(Step, $"{address}: the firewall rule \"SysaVan Booth (LAN API)\" is missing or off. Install SysaVan again");
        }

        if (rule.State == FirewallRuleState.OtherProgram)
        {
            return HardwareCheckStep.Failed(Step, $"{address}: the firewall rule lets iPads reach {rule.Program}, not this copy. Run the check from the installed SysaVan");
        }

        // Ports are tried in order and the first one that answers wins; 8080 to 8090 is eleven
        // attempts at most.
        for (var port = FirstPort; port <= LastPort; port++)
        {
            // Each try binds and releases its own listener, so the reported port is free at that
            // moment but is not held afterwards.
            if (await _listenAndAnswer(address, port, ct).ConfigureAwait(false))
            {
                return HardwareCheckStep.Passed(Step, $"PC address for iPads: {address}, port {port}. It answers on this PC; pair the iPad to check it end to end");
            }
        }

        return HardwareCheckStep.Failed(Step, $"{address}: ports {FirstPort} to {LastPort} are all taken");
    }

    /// <remarks>
    /// The listener is stopped as soon as the answer is in: a server port is the one
    /// thing diag must never leave behind. The accept waits at most 5 s.
    /// </remarks>
    internal static async Task<bool> ListenAndAnswerAsync(IPAddress address, int port, CancellationToken ct)
    {
        // Binding to the LAN address itself, not any-address, proves that interface accepts
        // connections.
        var listener = new TcpListener(address, port);
        try
        {
            listener.Start();
        }
        catch (SocketException)
        {
            // A bind failure means the port is taken, and the loop moves on to the next one.
            return false;
        }

        try
        {
            // The accept is started before the connect so the incoming connection has a waiting
            // accept.
            var accepted = listener.AcceptTcpClientAsync(ct).AsTask();
            using var client = new TcpClient();
            await client.ConnectAsync(address, port, ct).ConfigureAwait(false);
            // A connect that succeeds but is never accepted times out after 5 s and counts as
            // no answer on this port.
            using var server = await accepted.WaitAsync(TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
        catch (TimeoutException)
        {
            return false;
        }
        finally
        {
            // Stop runs on every path, including timeout and cancellation, so no listener outlives
            // the probe.
            listener.Stop();
        }
    }
}
