using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace SysaVan.Booth.Services.LocalServer;

public sealed class SystemNetworkInterfaceEnumerator : INetworkInterfaceEnumerator
{
    public IReadOnlyList<NetworkInterfaceSnapshot> GetSnapshot()
    {
        var results = new List<NetworkInterfaceSnapshot>();
        // An adapter with several IPv4 addresses yields one snapshot per address, each sharing the
        // adapter's gateway flag.
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            IPInterfaceProperties props;
            bool hasGateway;
            try
            {
                props = nic.GetIPProperties();
                hasGateway = HasIpv4Gateway(props.GatewayAddresses.Select(g => g.Address));
            }
            catch (NetworkInformationException)
            {
                continue;
            }

            foreach (var ua in props.UnicastAddresses)
            {
                // IPv6 addresses are dropped; only IPv4 addresses appear in the snapshot.
                if (ua.Address.AddressFamily != AddressFamily.InterNetwork)
                {
                    continue;
                }

                results.Add(new NetworkInterfaceSnapshot(
                    Address: ua.Address,
                    InterfaceType: nic.NetworkInterfaceType,
                    OperationalStatus: nic.OperationalStatus,
                    IsLoopback: nic.NetworkInterfaceType == NetworkInterfaceType.Loopback,
                    HasIpv4Gateway: hasGateway));
            }
        }

        return results;
    }

    /// <summary>
    /// True when any of <paramref name="gateways"/> is a real IPv4 next hop — i.e. the
    /// adapter routes to a network. A gateway equal to <see cref="IPAddress.Any"/> (0.0.0.0)
    /// does not count: it is not a routable next hop.
    /// </summary>
    internal static bool HasIpv4Gateway(IEnumerable<IPAddress> gateways) =>
        gateways.Any(g => g.AddressFamily == AddressFamily.InterNetwork && !g.Equals(IPAddress.Any));
}
