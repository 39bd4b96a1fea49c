namespace SysaVan.Booth.Services;

/// <summary>Whether the trial watermark is stamped on output; see <see cref="TrialWatermarkState"/>.</summary>
public interface ITrialWatermarkState
{
    bool IsOn { get; }

    event EventHandler? Changed;

    Task SetAsync(bool isOn);
}
