namespace SysaVan.Booth.Services.Capture;

/// <summary>The screens the guest view can go on (<see cref="WindowsGuestMonitors"/>).</summary>
public interface IGuestMonitors
{
    /// <summary>The screens as Windows has them now, in its order.</summary>
    IReadOnlyList<GuestMonitor> List();
}
