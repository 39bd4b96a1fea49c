/*
 * Lists nearby Wi-Fi networks by running netsh and parsing its text. ListAvailableNetworksAsync
 * captures the whole output and returns an empty list if the process can't start. Parse folds the
 * line-by-line fields into one record per named network, ordered strongest first.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Services.Network.Models;

namespace SysaVan.Booth.Services.Network;

/// <summary>The Wi-Fi networks in range, for the offline wizard's picker (NetshWifiInfoProvider).</summary>
public interface IWifiInfoProvider
{
    Task<IReadOnlyList<WifiNetworkInfo>> ListAvailableNetworksAsync(CancellationToken cancellationToken);
}

/// <summary>
/// Reads <c>netsh wlan show networks mode=bssid</c> (Windows). Without netsh or a Wi-Fi adapter
/// the list is empty.
/// </summary>
public sealed partial class NetshWifiInfoProvider : IWifiInfoProvider
{
    private readonly ILogger<NetshWifiInfoProvider> _log;

    public NetshWifiInfoProvider(ILogger<NetshWifiInfoProvider> log) => _log = log;

    public async Task<IReadOnlyList<WifiNetworkInfo>> ListAvailableNetworksAsync(CancellationToken cancellationToken)
    {
        string output;
        try
        {
            using var netsh = Process.Start(new ProcessStartInfo("netsh", "wlan show networks mode=bssid")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            })!;
            // The output is read to the end before waiting for exit, so netsh can't block on a
            // full pipe while this side waits.
            output = await netsh.StandardOutput.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
            await netsh.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            _log.LogWarning(ex, "Wi-Fi: netsh can't list the networks");
            return [];
        }
        return Parse(output);
    }

    /// <summary>
    /// Anchored at the line start, so BSSID lines don't match the SSID field. The trailing
    /// whitespace match also drops the carriage return left by splitting on newline only.
    /// </summary>
    [GeneratedRegex(@"^\s*(SSID \d+|Authentication|Signal)\s*:\s*(.*?)\s*$")]
    private static partial Regex Field();

    internal static IReadOnlyList<WifiNetworkInfo> Parse(string output)
    {
        var networks = new List<WifiNetworkInfo>();
        foreach (var line in output.Split('\n'))
        {
            var m = Field().Match(line);
            if (!m.Success) continue;
            var value = m.Groups[2].Value;
            if (m.Groups[1].Value.StartsWith("SSID", StringComparison.Ordinal))
            {
                // A hidden network has no name to join by: it is left out.
                if (value.Length > 0) networks.Add(new WifiNetworkInfo(value, WifiSecurity.Open, 0));
                continue;
            }
            // Fields seen before the first named SSID have no network to attach to and are
            // skipped. Later fields update the most recent entry.
            if (networks.Count == 0) continue;
            var last = networks[^1];
            if (m.Groups[1].Value == "Authentication")
                networks[^1] = last with { Security = SecurityOf(value) };
            else if (int.TryParse(value.TrimEnd('%'), out var signal))
                // One line per access point: the strongest stands for the network.
                networks[^1] = last with { SignalPercent = Math.Max(last.SignalPercent, signal) };
        }
        // Each network starts at signal 0 with Open security until its own lines update it. The
        // sort is stable, so ties keep netsh's order.
        return networks.OrderByDescending(n => n.SignalPercent).ToList();
    }

    /// <summary>
    /// The checks run from WPA3 down because "WPA2-Personal" also contains "WPA". Anything with no
    /// match, such as "Open", counts as open.
    /// </summary>
    private static WifiSecurity SecurityOf(string authentication) =>
        authentication.Contains("WPA3", StringComparison.OrdinalIgnoreCase) ? WifiSecurity.Wpa3
        : authentication.Contains("WPA2", StringComparison.OrdinalIgnoreCase) ? WifiSecurity.Wpa2
        : authentication.Contains("WPA", StringComparison.OrdinalIgnoreCase) ? WifiSecurity.Wpa
        : authentication.Contains("WEP", StringComparison.OrdinalIgnoreCase) ? WifiSecurity.Wep
        : WifiSecurity.Open;
}
