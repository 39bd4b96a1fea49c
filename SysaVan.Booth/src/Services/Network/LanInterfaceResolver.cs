using System.Net;
using System.Net.NetworkInformation;

namespace SysaVan.Booth.Services.LocalServer;

/// <summary>The addresses guests' phones and iPads can reach this PC on (LanInterfaceResolver).</summary>
public interface ILanInterfaceResolver
{
    /// <summary>Best first: an adapter with a gateway before one without, wired before Wi-Fi.</summary>
    IReadOnlyList<IPAddress> GetLanInterfaces();
}

/// <summary>
/// Picks the LAN addresses out of the machine's snapshot: adapters that are up, not loopback and
/// not self-assigned (169.254.x.x, which no phone on the booth's Wi-Fi can reach).
/// </summary>
public sealed class LanInterfaceResolver : ILanInterfaceResolver
{
    private readonly INetworkInterfaceEnumerator _interfaces;

    public LanInterfaceResolver(INetworkInterfaceEnumerator interfaces) => _interfaces = interfaces;

    public IReadOnlyList<IPAddress> GetLanInterfaces() =>
        _interfaces.GetSnapshot()
            .Where(nic => nic.OperationalStatus == OperationalStatus.Up && !nic.IsLoopback
                && !IPAddress.IsLoopback(nic.Address) && !IsLinkLocal(nic.Address))
            .OrderByDescending(nic => nic.HasIpv4Gateway)
            .ThenBy(nic => nic.InterfaceType == NetworkInterfaceType.Ethernet ? 0 : 1)
            .Select(nic => nic.Address)
            .Distinct()
            .ToList();

    private static bool IsLinkLocal(IPAddress address)
    {
        var bytes = address.GetAddressBytes();
        return bytes.Length == 4 && bytes[0] == 169 && bytes[1] == 254;
    }
}
