using System.Buffers;
using System.Text;

namespace SysaVan.CameraWorker.Ipc;

/// <summary>
/// Reads newline-delimited lines off a stream. An over-long line is discarded chunk by chunk instead of
/// being buffered in full first, and each line is decoded once, at its newline.
/// </summary>
/// <remarks>
/// Byte-mode pipes carry no message boundaries, so consecutive writes from the host coalesce and a read
/// can just as easily end mid-line. This reads chunks, hands out every complete line in them with one
/// decode each, and keeps only the incomplete tail for the next read.
/// </remarks>
public sealed class IpcLineReader
{
    private const byte Newline = (byte)'\n';

    private readonly Stream _stream;
    private readonly int _maxLineBytes;

    /// <summary>The first unconsumed byte, and how many are valid: <c>_buffer[_position .. _length]</c>.</summary>
    private int _position;
    private int _length;

    /// <summary>Still throwing away an over-long line, up to its newline.</summary>
    private bool _discarding;

    private readonly byte[] _buffer = new byte[4 * 1024];

    /// <remarks>Only the tail after the last complete line - empty in steady state, a few KB for a line torn across reads.</remarks>
    private readonly ArrayBufferWriter<byte> _partial = new();

    public IpcLineReader(Stream stream, int maxLineBytes = CameraIpc.MaxLineBytes)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // At least 2 bytes, so a line can hold one content byte plus its newline.
        ArgumentOutOfRangeException.ThrowIfLessThan(maxLineBytes, 2);

        _stream = stream;
        _maxLineBytes = maxLineBytes;
    }

    /// <summary>
    /// Returns the next non-blank line, <see cref="IpcLine.TooLong"/> for a line over the limit, or
    /// <see cref="IpcLine.EndOfStream"/> once the stream ends.
    /// </summary>
    public async ValueTask<IpcLine> ReadLineAsync(CancellationToken ct = default)
    {
        while (true)
        {
            // Scans only the unconsumed range, so lines already handed out are never found again.
            var newline = Array.IndexOf(_buffer, Newline, _position, _length - _position);

            if (newline >= 0)
            {
                if (TakeLine(newline) is { } line)
                    return line;

                // A blank line: keep going rather than return null, which callers read as EOF.
                continue;
            }

            // No newline in what's left: hold it as the start of a line and read more.
            Keep(_position, _length - _position);

            _position = 0;
            // The buffer is reused for every read, so anything not moved into _partial first is
            // overwritten here.
            _length = await _stream.ReadAsync(_buffer, ct).ConfigureAwait(false);

            if (_length == 0)
                break;
        }

        // No newline, just end of stream: a final unterminated line is discarded rather than fed to the decoder.
        _partial.Clear();
        _discarding = false;

        return IpcLine.EndOfStream;
    }

    /// <summary>Decodes <c>_buffer[_position .. newline]</c>, appending any partial already held.</summary>
    private IpcLine? TakeLine(int newline)
    {
        var start = _position;
        // The length excludes the newline; the +1 below counts it against the limit, matching the
        // writer's check.
        var consumed = newline - _position;

        _position = newline + 1;

        // An over-long line is reported once its newline arrives, whether it was already being discarded or only now exceeds the cap.
        if (_discarding || _partial.WrittenCount + consumed + 1 > _maxLineBytes)
        {
            _discarding = false;
            _partial.Clear();

            return IpcLine.TooLong;
        }

        ReadOnlySpan<byte> bytes;

        if (_partial.WrittenCount == 0)
        {
            // Decoded straight from the read buffer with no copy into _partial.
            bytes = _buffer.AsSpan(start, consumed); // the common case: the whole line is in the buffer
        }
        else
        {
            _partial.Write(_buffer.AsSpan(start, consumed));
            bytes = _partial.WrittenSpan;
        }

        if (bytes.Length > 0 && bytes[^1] == (byte)'\r')
            bytes = bytes[..^1]; // the host writes \n; tolerate a client that doesn't

        var text = Encoding.UTF8.GetString(bytes);
        // Cleared only after decoding, because bytes may point into _partial.
        _partial.Clear();

        return string.IsNullOrWhiteSpace(text) ? null : IpcLine.Of(text);
    }

    /// <summary>Holds <c>_buffer[start .. start+count]</c> as the start of a line that isn't finished yet.</summary>
    private void Keep(int start, int count)
    {
        if (_discarding || count == 0)
            return;

        // Uses >= because the newline still has to fit; a tail already at the limit can never
        // complete as a valid line.
        if (_partial.WrittenCount + count >= _maxLineBytes)
        {
            // The held bytes are released as soon as the line is known to be too long, rather than
            // at its newline.
            _partial.Clear();
            _discarding = true; // rest of this line is skipped chunk by chunk above
            return;
        }

        _partial.Write(_buffer.AsSpan(start, count));
    }
}
