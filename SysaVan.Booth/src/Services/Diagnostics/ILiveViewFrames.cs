namespace SysaVan.Booth.Services.Diagnostics;

/// <summary>The camera's live view as the hardware check reads it: only how many frames have come.</summary>
internal interface ILiveViewFrames : IDisposable
{
    /// <summary>The number of the newest frame published so far.</summary>
    long FrameNumber { get; }
}
