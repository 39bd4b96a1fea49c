namespace SysaVan.CameraWorker.Diagnostics;

/// <summary>
/// The worker's log: one line an entry on standard error, which the booth reads line by line.
/// Warnings and errors carry <c>[WRN]</c> and <c>[ERR]</c>, the marks the booth and ProbeLog look for.
/// </summary>
internal sealed class WorkerLog(TextWriter writer, TimeProvider time)
{
    // Driver events, the SDK thread and the pipe loop all log, so whole lines are written under one lock.
    private readonly object _gate = new();

    public void Info(string message) => Write("INF", message, null);

    public void Warn(string message) => Write("WRN", message, null);

    public void Error(string message, Exception? exception = null) => Write("ERR", message, exception);

    private void Write(string level, string message, Exception? exception)
    {
        var line = $"{time.GetLocalNow():HH:mm:ss.fff} [{level}] {message}"
            + (exception is null ? string.Empty : $": {exception.GetType().Name}: {exception.Message}");
        lock (_gate)
        {
            // One WriteLine(string) per entry: ProbeLog keeps the whole lines that pass through it.
            writer.WriteLine(line);
            writer.Flush();
        }
    }
}
