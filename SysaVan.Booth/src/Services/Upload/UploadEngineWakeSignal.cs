namespace SysaVan.Booth.Services.Upload;

/// <summary>
/// The singleton implementation of <see cref="IUploadEngineWaker"/>. Holds no state: a wake request
/// is just an event, and the engine is the only subscriber this build needs. If a second one ever
/// turns up that does real work in its handler, it belongs behind a queue rather than here—see the
/// interface remark
/// </summary>
public sealed class UploadEngineWakeSignal : IUploadEngineWaker
{
    /// <inheritdoc />
    public event EventHandler? WakeRequested;

    /// <inheritdoc />
    public void Wake() => WakeRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// How many handlers are subscribed, for the registration test. Internal so a test in the same
    /// assembly can assert "exactly one" without reaching for reflection over the event
    /// </summary>
    internal static int HandlerCount(UploadEngineWakeSignal signal) =>
        signal.WakeRequested?.GetInvocationList().Length ?? 0;
}
