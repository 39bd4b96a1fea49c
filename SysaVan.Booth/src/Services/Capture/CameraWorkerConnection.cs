/*
 * Wraps one worker process and the named pipe the launcher has already seen it connect to, and
 * carries framed IPC lines both ways over that pipe. Commands go out through a writer that only
 * one sender may use at a time. Events come in through a read loop that skips oversized or
 * non-event lines and returns null once the stream ends. Exited completes when the process exits.
 * ClosePipe drops only the pipe, Kill ends the process tree if it is still running, and
 * DisposeAsync releases both the pipe and the process handle.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using Microsoft.Extensions.Logging;
using SysaVan.CameraWorker.Ipc;

namespace SysaVan.Booth.Services.Capture;

// The Booth's end of one worker connection: the NamedPipeServerStream, the IPC
// framing over it, and the process handle used for lifetime.
internal sealed class CameraWorkerConnection : ICameraWorkerConnection, IAsyncDisposable
{
    /// <summary>
    /// The reader reports lines over this length as TooLong, and ReadAsync skips them instead of
    /// ending the connection.
    /// </summary>
    private const int MaxLineLength = 65536;

    private readonly Process _process;
    private readonly NamedPipeServerStream _pipe;
    private readonly IpcLineReader _reader;
    private readonly IpcLineWriter _writer;
    private readonly ILogger _log;
    // The framing writer mustn't have two lines interleaved, so sends are serialised.
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public CameraWorkerConnection(Process process, NamedPipeServerStream pipe, Task exited, ILogger log)
    {
        _process = process;
        _pipe = pipe;
        _reader = new IpcLineReader(pipe, MaxLineLength);
        _writer = new IpcLineWriter(pipe);
        Exited = exited;
        _log = log;
    }

    public Task Exited { get; }

    public async Task SendAsync(IpcCommand command, CancellationToken cancellationToken)
    {
        // The wait sits outside the try, so a cancelled wait throws without reaching the finally
        // and never releases a slot it didn't take.
        await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await _writer.WriteAsync(command, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public async ValueTask<IpcEvent?> ReadAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            IpcLine line = await _reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
            switch (line.Status)
            {
                // Null, not an exception, is how a closed pipe is reported to the caller.
                case IpcLineStatus.EndOfStream:
                    return null;
                case IpcLineStatus.TooLong:
                    _log.LogWarning("Skipped a camera worker line over {Max} bytes", MaxLineLength);
                    continue;
            }

            IpcDecodeResult decoded = IpcCodec.Decode(line.Text);
            if (decoded.Message is IpcEvent ipcEvent) return ipcEvent;

            // Anything that isn't an event gets logged and the read goes on.
            _log.LogWarning("Skipped a camera worker line ({Status} {Type} {Error})",
                decoded.Status, decoded.TypeName, decoded.Error);
        }
    }

    /// <summary>
    /// Only the pipe is disposed; the process handle stays usable for Kill and is released later by
    /// DisposeAsync.
    /// </summary>
    public void ClosePipe() => _pipe.Dispose();

    public void Kill() => CameraWorkerLauncher.KillQuietly(_process, _log);

    public ValueTask DisposeAsync()
    {
        _pipe.Dispose();
        _process.Dispose();
        return ValueTask.CompletedTask;
    }
}
