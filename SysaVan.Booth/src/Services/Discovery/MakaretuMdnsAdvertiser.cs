/*
 * Publishes one DNS-SD service profile at a time over multicast DNS through Makaretu.Dns, sharing
 * a single ServiceDiscovery instance and the currently advertised profile across its methods.
 * Advertise opens or restarts the sockets, withdraws any previous profile, then registers and
 * announces the new one. Announce resends the current profile as an unsolicited answer, and
 * Unadvertise withdraws and forgets it. Dispose tears the instance down, so the next Advertise
 * builds a fresh one.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Makaretu.Dns;
using Microsoft.Extensions.Logging;

namespace SysaVan.Booth.Services.Discovery;

public sealed class MakaretuMdnsAdvertiser : IMdnsAdvertiser, IDisposable
{
    private readonly ILogger<MakaretuMdnsAdvertiser> _logger;
    /// <summary>
    /// Created lazily by OpenFreshSockets and reused by later advertisements; only Dispose clears
    /// it.
    /// </summary>
    private ServiceDiscovery? _sd;
    /// <summary>
    /// Profile now advertised; while null, Announce and Unadvertise return without doing anything.
    /// </summary>
    private ServiceProfile? _profile;

    public MakaretuMdnsAdvertiser(ILogger<MakaretuMdnsAdvertiser> logger)
    {
        _logger = logger;
    }

    public void Advertise(MdnsAdvertisement advertisement)
    {
        ArgumentNullException.ThrowIfNull(advertisement);

        // Opening first means Unadvertise below works on a started instance; on the very first
        // call _profile is still null, so it returns at once.
        ServiceDiscovery sd = OpenFreshSockets();

        Unadvertise();

        var profile = new ServiceProfile(
            instanceName: advertisement.InstanceName,
            serviceName: advertisement.ServiceType,
            port: (ushort)advertisement.Port,
            addresses: advertisement.Addresses);

        foreach (KeyValuePair<string, string> kvp in advertisement.Txt)
        {
            profile.AddProperty(kvp.Key, kvp.Value);
        }

        sd.Advertise(profile);
        // Stored only after sd.Advertise returns; if that throws, _profile stays null from the
        // Unadvertise above.
        _profile = profile;

        sd.Announce(profile);
    }

    public void Announce()
    {
        if (_sd is null || _profile is null)
        {
            return;
        }

        // QR = true marks the message as a response: a PTR from the service type to this instance,
        // followed by every resource the profile holds.
        var announcement = new Message { QR = true };
        announcement.Answers.Add(new PTRRecord
        {
            Name = _profile.QualifiedServiceName,
            DomainName = _profile.FullyQualifiedName,
        });
        announcement.Answers.AddRange(_profile.Resources);
        _sd.Mdns.SendAnswer(announcement, checkDuplicate: false);
    }

    public void Unadvertise()
    {
        if (_sd is null || _profile is null)
        {
            return;
        }

        try
        {
            _sd.Unadvertise(_profile);
            // Also drops the host-name entry from the name server catalog, so the withdrawn
            // profile's host name is not left behind.
            _sd.NameServer.Catalog.TryRemove(_profile.HostName, out _);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "mDNS: error sending goodbye-packet during Unadvertise (continuing)");
        }

        // Cleared even when removal threw, so a later call never withdraws the same profile twice.
        _profile = null;
    }

    public void Dispose()
    {
        try
        {
            _sd?.Dispose();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "mDNS: error disposing ServiceDiscovery (continuing)");
        }

        // With _sd null, the next Advertise creates a new ServiceDiscovery instead of restarting
        // the disposed one.
        _sd = null;
        _profile = null;
    }

    private ServiceDiscovery OpenFreshSockets()
    {
        if (_sd is null)
        {
            _sd = new ServiceDiscovery();
        }
        else
        {
            _sd.Mdns.Start();
        }

        _logger.LogInformation(
            "mDNS: multicast sockets open on this PC's IPv4 addresses {Addresses}",
            DescribeLocalIpv4());
        return _sd;
    }

    private string DescribeLocalIpv4()
    {
        try
        {
            var addresses = MulticastService.GetIPAddresses()
                .Where(ip => ip.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip))
                .Select(ip => ip.ToString())
                .ToArray();
            return addresses.Length == 0 ? "none" : string.Join(", ", addresses);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "mDNS: couldn't list this PC's addresses for the log");
            return "unknown";
        }
    }
}
