using System.Net;
using SysaVan.Booth.Services.LocalServer;

namespace SysaVan.Booth.Services.Network;

/// <summary>The one LAN address the booth shows and puts in its QR codes (NetworkAddressProvider).</summary>
public interface INetworkAddressProvider
{
    /// <summary>Null when the PC has no LAN address.</summary>
    IPAddress? GetPreferredLanAddress();
}

/// <summary>The best of <see cref="ILanInterfaceResolver"/>'s addresses, read fresh each time.</summary>
public sealed class NetworkAddressProvider : INetworkAddressProvider
{
    private readonly ILanInterfaceResolver _lan;

    public NetworkAddressProvider(ILanInterfaceResolver lan) => _lan = lan;

    public IPAddress? GetPreferredLanAddress() => _lan.GetLanInterfaces().FirstOrDefault();
}

/// <summary>
/// The address an iPad is pointed at, "ip:port" of the local server while it listens; null
/// otherwise. Follows the server's rebinds.
/// </summary>
public sealed class LocalStationAddress
{
    private readonly IKestrelEndpointInfo _endpoint;

    public LocalStationAddress(IKestrelEndpointInfo endpoint)
    {
        _endpoint = endpoint;
        _endpoint.Changed += (_, e) => Changed?.Invoke(this, e);
    }

    public string? Current =>
        _endpoint.IsListening && _endpoint.BoundPort is { } port && _endpoint.BoundAddresses.FirstOrDefault() is { } ip
            ? $"{ip}:{port}"
            : null;

    public event EventHandler? Changed;
}
