namespace SysaVan.Booth.Services.Capture;

/// <summary>The operator's capture on/off switch (<see cref="CaptureEnabledState"/>).</summary>
public interface ICaptureEnabledState
{
    bool IsEnabled { get; }

    event EventHandler? Changed;

    Task SetAsync(bool isEnabled);
}
