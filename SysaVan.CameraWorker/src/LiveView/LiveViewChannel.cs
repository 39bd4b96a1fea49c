using System.IO.MemoryMappedFiles;

namespace SysaVan.CameraWorker.LiveView;

/// <summary>Describes one frame copied out of the live view channel.</summary>
/// <param name="Number">The frame number (strictly increasing).</param>
/// <param name="Length">JPEG byte count.</param>
/// <param name="Width">JPEG width in pixels.</param>
/// <param name="Height">JPEG height in pixels.</param>
public readonly record struct LiveViewFrameInfo(long Number, int Length, int Width, int Height);

/// <summary>
/// The reading side of a <see cref="LiveViewWriter"/> channel, opened by name. The channel is single-slot,
/// so a reader always gets the newest frame; a frame overwritten mid-copy is detected by its sequence and skipped.
/// </summary>
public sealed class LiveViewReader : IDisposable
{
    private readonly MemoryMappedFile _file;
    private readonly MemoryMappedViewAccessor _view;
    private readonly long _capacity;

    private LiveViewReader(MemoryMappedFile file)
    {
        _file = file;
        _view = file.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
        // The first 32 bytes are the header, so the JPEG area is the view's capacity less 32; the
        // view may round up to a page, so this can exceed the writer's own limit.
        _capacity = _view.Capacity - LiveViewBuffer.HeaderBytes;
    }

    /// <summary>Opens an existing channel by <see cref="LiveViewWriter.Name"/>. Throws if the writer hasn't created it yet.</summary>
    public static LiveViewReader Open(string name)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);

        // Read-only rights: the reader never writes the sequence or the frame, so it cannot
        // disturb the writer.
        return new LiveViewReader(MemoryMappedFile.OpenExisting(name, MemoryMappedFileRights.Read));
    }

    /// <summary>The number of the newest frame published so far, whether or not it has been consumed.</summary>
    public long FrameNumber
        => _view.ReadInt64(LiveViewBuffer.SequenceOffset) / 2;

    /// <summary>
    /// Copies the newest frame out of the channel. Returns false when nothing newer than
    /// <paramref name="afterFrame"/> is ready, or on the rare frame that was overwritten mid-copy - in
    /// both cases the right answer is just "try again later".
    /// </summary>
    public bool TryRead(long afterFrame, out LiveViewFrame frame)
    {
        // An empty array makes the buffered overload allocate exactly the frame length, with no
        // headroom, since this array is handed out as the frame.
        byte[] jpeg = [];

        if (!TryRead(afterFrame, ref jpeg, out var info))
        {
            frame = LiveViewFrame.None;
            return false;
        }

        frame = new LiveViewFrame(info.Number, info.Width, info.Height, jpeg);
        return true;
    }

    /// <summary>
    /// As above, copying into a buffer the caller supplies. A buffer shorter than the frame is replaced
    /// by a larger one, which the caller can hand back on the next call.
    /// </summary>
    public bool TryRead(long afterFrame, ref byte[] jpeg, out LiveViewFrameInfo info)
    {
        ArgumentNullException.ThrowIfNull(jpeg);

        info = default;

        var before = _view.ReadInt64(LiveViewBuffer.SequenceOffset);

        // 0 = nothing published yet; odd = the writer is mid-publish - try again shortly.
        if (before == 0 || (before & 1) == 1 || before / 2 <= afterFrame)
            return false;

        // Keeps the header and payload reads from being reordered before the sequence check.
        Interlocked.MemoryBarrier();

        var length = _view.ReadInt32(LiveViewBuffer.LengthOffset);
        var width = _view.ReadInt32(LiveViewBuffer.WidthOffset);
        var height = _view.ReadInt32(LiveViewBuffer.HeightOffset);

        // A length outside the block can only come from a torn or foreign header; rejecting it
        // keeps ReadArray inside the view.
        if (length <= 0 || length > _capacity)
            return false;

        if (jpeg.Length < length)
            jpeg = new byte[jpeg.Length == 0 ? length : length + (length / 4)]; // grow with headroom

        _view.ReadArray(LiveViewBuffer.HeaderBytes, jpeg, 0, length);

        // Orders the payload copy before the sequence is read again, so the recheck covers every
        // byte copied.
        Interlocked.MemoryBarrier();

        // If the writer started (or finished) a new frame while we were copying, this frame is corrupt.
        if (_view.ReadInt64(LiveViewBuffer.SequenceOffset) != before)
            return false;

        // The frame number comes from the sequence read before the copy, which the recheck proved
        // unchanged.
        info = new LiveViewFrameInfo(before / 2, length, width, height);
        return true;
    }

    public void Dispose()
    {
        _view.Dispose();
        _file.Dispose();
    }
}
