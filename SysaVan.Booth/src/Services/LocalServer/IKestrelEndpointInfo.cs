using System.Net;

namespace SysaVan.Booth.Services.LocalServer;

/// <summary>Where the local server listens (KestrelEndpointInfo).</summary>
public interface IKestrelEndpointInfo
{
    bool IsListening { get; }
    int? BoundPort { get; }
    IReadOnlyList<IPAddress> BoundAddresses { get; }
    event EventHandler? Changed;
}
