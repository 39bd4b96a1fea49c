namespace SysaVan.CameraWorker.Ipc;

/// <summary>Writes a single message as a UTF-8 JSON line. Lines terminate with <c>\n</c>, nothing else.</summary>
public sealed class IpcLineWriter
{
    private readonly Stream _stream;

    public IpcLineWriter(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);

        _stream = stream;
    }

    /// <summary>Serialises, checks the line limit, and writes - as one buffer, so the pipe sees one write rather than two back to back.</summary>
    public async Task WriteAsync(IpcMessage message, CancellationToken ct = default)
    {
        var payload = IpcCodec.Encode(message);

        // The reader's limit, deliberately: a line it would refuse is a line that must not be sent.
        if (payload.Length + 1 > CameraIpc.MaxLineBytes)
        {
            throw new InvalidOperationException(
                $"'{message.Type}' is {payload.Length} bytes, over the {CameraIpc.MaxLineBytes}-byte line limit");
        }

        var line = new byte[payload.Length + 1];
        payload.CopyTo(line, 0);
        // A bare newline with no carriage return; the reader strips one \r only for clients that
        // send it.
        line[^1] = (byte)'\n';

        await _stream.WriteAsync(line, ct).ConfigureAwait(false);
        // Flushed per message so the line is delivered right away rather than held in a buffer.
        await _stream.FlushAsync(ct).ConfigureAwait(false);
    }
}
