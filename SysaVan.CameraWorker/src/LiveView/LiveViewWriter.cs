using System.IO.MemoryMappedFiles;

namespace SysaVan.CameraWorker.LiveView;

/// <summary>
/// Publisher side of the live view; a <see cref="LiveViewReader"/> opens the same channel by <see cref="Name"/>.
/// </summary>
/// <remarks>
/// Layout: sequence at 0, JPEG length at 8, width at 12, height at 16, protocol version at 20, JPEG bytes from 32.
/// </remarks>
public sealed class LiveViewWriter : IDisposable
{
    private readonly MemoryMappedFile _file;
    private readonly MemoryMappedViewAccessor _view;
    private readonly int _capacity;
    /// <summary>
    /// Even between frames and odd only inside TryWrite; the reader relies on that parity, so it
    /// must only ever grow by 2 per frame.
    /// </summary>
    private long _sequence; // the last sequence number written - single-writer, so no atomicity is needed

    public LiveViewWriter(string name, int capacityBytes = LiveViewBuffer.DefaultCapacityBytes)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        ArgumentOutOfRangeException.ThrowIfLessThan(capacityBytes, 1);

        Name = name;
        _capacity = capacityBytes;

        // CreateNew throws if the name already exists, so two writers can never share one channel.
        _file = MemoryMappedFile.CreateNew(name, (long)LiveViewBuffer.HeaderBytes + capacityBytes);
        _view = _file.CreateViewAccessor();

        // Protocol version of this layout, written once; the reader does not check it here.
        _view.Write(LiveViewBuffer.LayoutOffset, LiveViewBuffer.LayoutVersion);
    }

    /// <summary>The name a reader passes to <see cref="LiveViewReader.Open"/> to find this channel.</summary>
    public string Name { get; }

    /// <summary>The number of frames published so far - strictly increasing, so a consumer can skip frames it was too slow to send.</summary>
    public long FrameCount => _sequence / 2;

    /// <summary>
    /// Publishes one frame. Returns false rather than writing past the end of the block.
    /// </summary>
    public bool TryWrite(byte[] jpeg, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(jpeg);

        // An empty frame is refused because the reader treats a length of 0 as invalid and would
        // never return it.
        if (jpeg.Length == 0 || jpeg.Length > _capacity)
            return false;

        // Odd sequence = write in progress, so a cross-process reader can tell a torn read from a good one.
        _view.Write(LiveViewBuffer.SequenceOffset, _sequence + 1);
        // The odd sequence must be visible before any header or payload byte changes, or a reader
        // could copy a half-written frame and see an even, unchanged sequence.
        Interlocked.MemoryBarrier();

        _view.Write(LiveViewBuffer.LengthOffset, jpeg.Length);
        _view.Write(LiveViewBuffer.WidthOffset, width);
        _view.Write(LiveViewBuffer.HeightOffset, height);
        _view.WriteArray(LiveViewBuffer.HeaderBytes, jpeg, 0, jpeg.Length);

        // Every frame byte must be visible before the even sequence is, or a reader could accept a
        // frame not yet fully written.
        Interlocked.MemoryBarrier();

        // Back to even: the frame is now readable.
        _sequence += 2;
        _view.Write(LiveViewBuffer.SequenceOffset, _sequence);

        return true;
    }

    public void Dispose()
    {
        _view.Dispose();
        _file.Dispose();
    }
}
