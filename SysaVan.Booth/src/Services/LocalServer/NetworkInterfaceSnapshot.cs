using System.Net;
using System.Net.NetworkInformation;

namespace SysaVan.Booth.Services.LocalServer;

/// <summary>
/// Immutable view of a local network interface. Two snapshots compare equal when
/// all of their values match, so a change between snapshots can be detected via
/// <see cref="Equals(NetworkInterfaceSnapshot?)"/>.
/// </summary>
/// <param name="Address">Bound IP address.</param>
/// <param name="InterfaceType">OS-reported interface type (Ethernet, Wireless80211, Loopback, …).</param>
/// <param name="OperationalStatus">Up / Down / Testing / Dormant / etc.</param>
/// <param name="IsLoopback">True when the address is a loopback address.</param>
/// <param name="HasIpv4Gateway">True when the interface has an IPv4 default gateway.</param>
public sealed record NetworkInterfaceSnapshot(
    IPAddress Address,
    NetworkInterfaceType InterfaceType,
    OperationalStatus OperationalStatus,
    bool IsLoopback,
    bool HasIpv4Gateway = false);
