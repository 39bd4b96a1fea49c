namespace SysaVan.Booth.Services.Capture.Share;

/// <summary>
/// What the share relay does with a capture share row before it sends: let it go on
/// (<see cref="Advance"/>), give up on a manifest that never came, fail it because an upload it
/// waits on can never resolve, or treat its media as gone.
/// </summary>
public enum CaptureShareBridge
{
    Advance,
    GiveUp,
    FailDead,
    Gone,
}
