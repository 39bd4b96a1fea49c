using System;

namespace SysaVan.Booth.Services.Share;

/// <summary>
/// Wake-up hub for the share relay. Any Wake() call raises
/// <see cref="WakeRequested"/> so subscribers can re-render their streams.
/// </summary>
public sealed class ShareRelayWakeSignal : IShareRelayWaker
{
    /// <summary>
    /// With no subscribers the field is null, so Wake() does nothing and HandlerCount reports 0.
    /// </summary>
    public event EventHandler? WakeRequested;

    public void Wake()
    {
        // Handlers run synchronously on the caller's thread in subscription order; a throwing
        // handler stops the rest and the exception reaches the caller.
        WakeRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Returns the number of handlers currently subscribed to the
    /// signal's wake event.</summary>
    internal static int HandlerCount(ShareRelayWakeSignal signal)
        => signal.WakeRequested?.GetInvocationList().Length ?? 0;
}
