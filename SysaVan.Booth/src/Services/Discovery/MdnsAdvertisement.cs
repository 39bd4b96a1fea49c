/*
 * Immutable record describing one mDNS service: instance, type, port, addresses and TXT entries.
 */
using System.Net;

namespace SysaVan.Booth.Services.Discovery;

public sealed record MdnsAdvertisement(
    string InstanceName,
    string ServiceType,
    int Port,
    IReadOnlyList<IPAddress> Addresses,
    IReadOnlyDictionary<string, string> Txt);
