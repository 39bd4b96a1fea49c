namespace SysaVan.Booth.Services.Capture.Share;

/// <summary>
/// What the share relay does with a waiting capture share row: let it go on
/// (<see cref="Advance"/>), release it after a pointless wait for the event's settings so its
/// claim fails it, or fail it because an upload it waits on can never resolve.
/// </summary>
public enum CaptureShareBridge
{
    Advance,
    GiveUp,
    FailDead,
}
