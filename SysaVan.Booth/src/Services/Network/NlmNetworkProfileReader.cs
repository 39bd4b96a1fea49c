#pragma warning disable CA1416 // validated with [SupportedOSPlatform("windows")]

using Microsoft.Extensions.Logging;

using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace SysaVan.Booth.Services.Network;

/// <summary>
/// Reads the network profiles through the Network List Manager, which reports
/// the category of each connected network (0 = Public, 1 = Private,
/// 2 = Authenticated/domain). Registered only under Windows.
///
/// The Network List Manager COM class is created from its CLSID and invoked
/// through dynamic dispatch.
///
/// When the network list can't be read, the firewall reader passed in as the
/// fallback supplies the profile types instead.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class NlmNetworkProfileReader : IFirewallProfileReader
{
    // NLM_ENUM_NETWORK.NLM_ENUM_NETWORK_CONNECTED - collect every connected network.
    private const int ConnectedNetworks = 1;

    /// <summary>
    /// CLSID of the Network List Manager COM class, passed to Type.GetTypeFromCLSID when the list
    /// is read.
    /// </summary>
    private static readonly Guid _networkListManagerClsid = new("DCB00C01-570F-4A9B-8D69-199FDBA5723B");

    private readonly Func<IReadOnlyList<int>> _readConnectedCategories;
    private readonly IFirewallProfileReader _fallback;
    private readonly ILogger _log;

    // A read failure should be one Warning per process, not once per poll.
    private int _fallbackLogged;

    /// <summary>
    /// Production path: the real COM read, with the firewall reader as the fallback when that read
    /// throws.
    /// </summary>
    public NlmNetworkProfileReader(ComFirewallProfileReader fallback, ILogger<NlmNetworkProfileReader> log)
        : this(ReadConnectedCategories, fallback, log)
    {
    }

    /// <summary>Test seam: the production NLM dispatch is replaced by a fixed categories list.</summary>
    internal NlmNetworkProfileReader(
        Func<IReadOnlyList<int>> readConnectedCategories, IFirewallProfileReader fallback, ILogger log)
    {
        _readConnectedCategories = readConnectedCategories;
        _fallback = fallback;
        _log = log;
    }

    /// <summary>
    /// The current-network verdict: 0x1 Domain, 0x2 Private, 0x4 Public. An empty
    /// network list (no connection) reads as 0, distinct from a failure.
    /// </summary>
    /// <returns>The current profile-types bitmask, or the fallback reader's answer on a read failure.</returns>
    public int? ReadCurrentProfileTypes()
    {
        IReadOnlyList<int> categories;
        try
        {
            categories = _readConnectedCategories();
        }
        catch (Exception ex)
        {
            // Exchange returns the old flag, so only the first failure of this instance logs at
            // Warning level; later ones log at Debug.
            if (Interlocked.Exchange(ref _fallbackLogged, 1) == 0)
            {
                _log.LogWarning(ex, "Network profile: Windows' network list can't be read; using the firewall's profile instead");
            }
            else
            {
                _log.LogDebug(ex, "Network profile: network list read failed again; using the firewall's profile");
            }
            // A failure returns the firewall's answer, which may be null, never a mask built from
            // a partial list.
            return _fallback.ReadCurrentProfileTypes();
        }

        // No connected networks gives an empty list and a mask of 0, which is a real answer and
        // does not trigger the fallback.
        return MaskOf(categories);
    }

    // OR of the category bits across all connected networks: Public -> 0x4,
    // Private -> 0x2, DomainAuthenticated -> 0x1.
    internal static int MaskOf(IEnumerable<int> categories)
    {
        var mask = 0;
        foreach (var category in categories)
        {
            // Unknown categories add no bit. A Public plus a Private network gives 0x4 | 0x2 =
            // 0x6.
            mask |= category switch
            {
                0 => 0x4,
                1 => 0x2,
                2 => 0x1,
                _ => 0
            };
        }

        return mask;
    }

    private static IReadOnlyList<int> ReadConnectedCategories()
    {
        // throwOnError makes a missing COM class throw here, and the caller catches that and falls
        // back.
        var managerType = Type.GetTypeFromCLSID(_networkListManagerClsid, throwOnError: true)!;
        object? manager = null;
        object? networks = null;
        var categories = new List<int>();

        try
        {
            manager = Activator.CreateInstance(managerType)
                      ?? throw new InvalidOperationException("The Network List Manager didn't start");

            dynamic liveManager = manager;
            networks = liveManager.GetNetworks(ConnectedNetworks);

            // Each enumerated network is its own COM object and is released even when GetCategory
            // throws.
            foreach (var entry in (System.Collections.IEnumerable)networks)
            {
                try
                {
                    dynamic network = entry;
                    categories.Add((int)network.GetCategory());
                }
                finally
                {
                    Release(entry);
                }
            }
        }
        finally
        {
            // The collection and the manager are released after the loop, even when an earlier
            // step threw.
            Release(networks);
            Release(manager);
        }

        return categories;
    }

    private static void Release(object? comObject)
    {
        // Test doubles and plain .NET objects are not COM objects, so there is nothing to release.
        if (comObject is null || !Marshal.IsComObject(comObject))
        {
            return;
        }

        // Marshal.FinalReleaseComObject forces every reference of that single
        // RCW down to zero in one call.
        try
        {
            Marshal.FinalReleaseComObject(comObject);
        }
        catch (Exception)
        {
            // Cleanup of a short-lived query object: nothing actionable remains.
        }
    }
}
