namespace SysaVan.Booth.Services.Print;

/// <summary>The live implementation: one process-global event the worker and
/// the register form share. An event (not a Task.Delay) so a wake interrupts
/// the backoff the same way the shutdown token does.</summary>
public sealed class PrintWorkerWakeSignal : IPrintWorkerWaker
{
    /// <summary>
    /// Raised synchronously on the caller's thread; with no subscriber a wake is simply lost, since
    /// nothing is latched for a later subscriber.
    /// </summary>
    public event EventHandler? WakeRequested;

    /// <inheritdoc />
    public void Wake() => WakeRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>Test hook: how many handlers the worker subscribed (it must
    /// hold exactly one -- subscribe-once guards the unsubscribe leak).</summary>
    internal static int HandlerCount(PrintWorkerWakeSignal signal)
        => signal.WakeRequested?.GetInvocationList().Length ?? 0;
}
