namespace SysaVan.Booth.Services.LocalServer;

/// <summary>The machine's IPv4 addresses, one snapshot each (SystemNetworkInterfaceEnumerator).</summary>
public interface INetworkInterfaceEnumerator
{
    IReadOnlyList<NetworkInterfaceSnapshot> GetSnapshot();
}
