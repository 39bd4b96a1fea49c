using Microsoft.Extensions.Logging;
using SysaVan.Booth.Services.Capture;

namespace SysaVan.Booth.ViewModels.Capture;

/// <summary>
/// The screen the guest view goes on: the first screen that isn't the operator's (primary) one,
/// or the primary itself on a booth with a single screen.
/// </summary>
public sealed class GuestDisplays : IGuestDisplay
{
    private readonly IGuestMonitors _monitors;
    private readonly ILogger<GuestDisplays> _log;

    public GuestDisplays(IGuestMonitors monitors, ILogger<GuestDisplays> log)
    {
        _monitors = monitors;
        _log = log;
    }

    /// <summary>The guest's screen as Windows has it now; null when none can be read.</summary>
    public GuestMonitor? Monitor()
    {
        IReadOnlyList<GuestMonitor> monitors;
        try
        {
            monitors = _monitors.List();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Capture: couldn't list the screens for the guest view");
            return null;
        }
        return monitors.FirstOrDefault(monitor => !monitor.IsPrimary) ?? monitors.FirstOrDefault();
    }

    public GuestDisplayInfo? Read() => Monitor()?.Display;
}
