using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using CommunityToolkit.Mvvm.ComponentModel;

using Microsoft.Extensions.Logging;

using SysaVan.Booth.Models;
using SysaVan.Booth.Services.Capture;
using SysaVan.CameraWorker.LiveView;

namespace SysaVan.Booth.ViewModels.Capture;

/// <summary>
/// The camera's live view, read from the camera worker's shared memory and decoded in the booth
/// itself for the guest display.
/// </summary>
/// <remarks>
/// The decoded buffers are reused from frame to frame, and the live view is read only while
/// someone watches it.
/// </remarks>
public sealed partial class GuestLiveView : ObservableObject, IDisposable
{
    /// <summary>How often it reads while somebody's watching.</summary>
    public static readonly TimeSpan Poll = TimeSpan.FromMilliseconds(10);

    /// <summary>
    /// 8192 × 8192 is 67,108,864 pixels, 256 MiB as Bgr32; the product is taken as a long so a huge
    /// frame can't overflow the check.
    /// </summary>
    private const int MaxPixels = 8192 * 8192; // reject anything bigger

    private readonly ICameraControl _camera;
    private readonly Func<Action, Task> _uiInvoke;
    private readonly ILogger _log;
    private readonly System.Threading.ITimer _timer;

    // Which bodies are set in a turned mount, and which have their live view brightened.
    private readonly LiveViewProfiles? _profiles;

    // Only one poll at a time reads the shared memory: one that finds it busy skips its turn, and
    // turning the watch off or disposing waits for the read in progress.
    private readonly object _reading = new();
    private LiveViewReader? _reader;

    // What `_reader` was opened from, which a body that's switched on mid-session changes.
    private string? _readerName;

    // The number of the frame last read, so a poll that finds nothing new decodes nothing.
    private long _lastFrame;

    // The gain the live view was last brightened by, smoothed towards rather than chased.
    private float? _gain;

    /// <summary>
    /// The 256-entry brightening table, refilled for each frame's gain and reused so no frame
    /// allocates one.
    /// </summary>
    private readonly byte[] _lift = new byte[256];

    // What was last logged unreadable, so a body we can't read doesn't fill the log a poll at a time.
    private string? _warnedName;
    /// <summary>
    /// Kept apart from `_warnedName`, so a live view not there yet and one that can't be read are
    /// each logged once.
    /// </summary>
    private string? _missingName;

    /// <summary>
    /// The live view's latest frame, in `PixelFormats.Bgr32`, reused while its size stays the same.
    /// </summary>
    [ObservableProperty]
    private WriteableBitmap? _frame;

    /// <summary>
    /// Volatile because the timer's thread, the UI thread and whoever disposes all read it without
    /// the lock.
    /// </summary>
    private volatile bool _disposed;

    // The look the live view is shown in, set from the UI and read by the poll.
    private volatile SysaVan.Booth.Services.Compositing.CaptureLook _look;
    public SysaVan.Booth.Services.Compositing.CaptureLook FrameLook { get => _look; set => _look = value; }

    /// <summary>The number of guest displays that are watching right now.</summary>
    internal int Watchers => _watchers;

    /// <summary>How many times the decode buffer had to be made anew.</summary>
    internal int BuffersMade => Volatile.Read(ref _buffersMade);

    // The live view is read if, and only if, somebody is watching it, so when the guest display
    // turns off nothing keeps decoding what it won't show.
    private int _watchers;

    // One posted frame at a time, so a render that's busy isn't thrown more than it can show.
    private int _posted;

    /// <param name="time">The clock the poll runs on.</param>
    public GuestLiveView(
        ICameraControl camera,
        TimeProvider time,
        Func<Action, Task> uiInvoke,
        ILogger log,
        LiveViewProfiles? profiles = null)
    {
        _camera = camera;
        _uiInvoke = uiInvoke;
        _log = log;
        _profiles = profiles;
        _timer = time.CreateTimer(
            _ => Look(),
            null,
            Timeout.InfiniteTimeSpan,
            Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Someone's asking for the live view to be shown: until the returned handle is disposed, it's
    /// read.  Two guest displays at once both do.
    /// </summary>
    public IDisposable Watch()
    {
        if (_disposed)
        {
            return new Watcher(null); // already disposed: return an inert handle rather than throwing
        }
        // Not interlocked: `Watch` and `Unwatch` are expected on one thread, and only the step
        // from 0 to 1 starts the timer.
        if (++_watchers == 1)
        {
            // The live view a guest display was last shown for mustn't still be on its screen the
            // next time one switches it on while the camera has none.
            if (_camera.Status.LiveView is null)
            {
                Frame = null;
            }
            _timer.Change(Poll, Poll);
        }
        return new Watcher(this);
    }

    /// <summary>
    /// Reads the camera's live view if it has a new frame and, if it's being watched, shows it.
    /// Called by the timer; internal and synchronous for the tests.
    /// </summary>
    /// <returns>Whether a new frame was decoded this time.</returns>
    internal bool Look()
    {
        // TryEnter, not lock: a poll that finds the last one still reading skips its turn instead
        // of queueing behind it.
        if (_disposed || !Monitor.TryEnter(_reading))
        {
            return false;
        }
        var wasRead = false;
        var drew = false;
        LiveViewFrameInfo info = default;
        try
        {
            var source = _camera.Status.LiveView?.MmfName;
            // Ordinal compare of the shared memory's name: a different name, or one going to or
            // from null, means the reader is reopened.
            if (!string.Equals(source, _readerName, StringComparison.Ordinal))
            {
                // Noted before `Close` sets `_reader` to null: only a live view that was being
                // read needs its picture cleared.
                var watching = _reader is not null;

                // The live view moved, or went: whatever was open is closed first, and a live view
                // that's gone clears the picture.
                Close();
                if (source is null)
                {
                    drew = watching && Clear();
                }
                else
                {
                    Open(source);
                }
            }

            // TryRead is given the last frame's number, so an unchanged frame reads nothing and
            // decodes nothing.
            if (_reader is { } reader && reader.TryRead(_lastFrame, ref _jpeg, out info))
            {
                _lastFrame = info.Number;
                // A frame that's empty or too big returns false and leaves the buffers as they
                // were; `_lastFrame` still moves on, so it isn't read again.
                drew = Decode(info.Length, out int width, out int height);
                if (drew)
                {
                    // Handing the picture over and taking one back swaps which buffer is which, so
                    // the decode always has a buffer of its own to write into.
                    lock (_handOver)
                    {
                        (_back, _pending) = (_pending, _back);
                        _pendingWidth = width;
                        _pendingHeight = height;
                        _hasPending = true;
                    }
                    wasRead = true;
                }
            }
        }
        catch (Exception ex)
        {
            // Logged once per live view, so a body we can't read doesn't fill the log.
            if (!_disposed && !string.Equals(_warnedName, _readerName, StringComparison.Ordinal))
            {
                _warnedName = _readerName;
                _log.LogWarning(ex, "Capture: the live view {Name} couldn't be read; the guest screen shows the frames it can", _readerName);
            }
        }
        finally
        {
            Monitor.Exit(_reading);
        }
        // A Show still pending picks up the newest buffer, so only one is posted at a time.
        if (drew && Interlocked.Exchange(ref _posted, 1) == 0)
        {
            _uiInvoke(Show);
        }
        return wasRead;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _timer.Dispose();
        // Taken so the reader isn't disposed under a poll still reading it.
        lock (_reading)
        {
            Close();
        }
    }

    private void Unwatch()
    {
        // A dispose already stopped the timer and closed the reader, so the count no longer
        // matters.
        if (_disposed || --_watchers > 0)
        {
            return;
        }
        _timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);

        // Closed too, so nothing holds the shared memory while nobody watches.
        lock (_reading)
        {
            Close();
        }
    }

    private void Open(string name)
    {
        try
        {
            _reader = LiveViewReader.Open(name);
            _readerName = name;
            // The new live view's frames count from its own numbering, and its gain is worked out
            // afresh.
            _lastFrame = 0;
            _gain = null;
        }
        catch (Exception ex) when (ex is FileNotFoundException or IOException or UnauthorizedAccessException)
        {
            // The memory is there once a body connects, and these polls go on meanwhile.
            if (!string.Equals(_missingName, name, StringComparison.Ordinal))
            {
                _missingName = name;
                _log.LogDebug(ex, "Capture: live view {Name} isn't there yet", name);
            }
        }
    }

    private void Close()
    {
        _reader?.Dispose();
        _reader = null;
        _readerName = null;
        _lastFrame = 0;
    }

    // The live view has gone: forgets a frame not yet shown, and has the next Show clear the picture.
    private bool Clear()
    {
        lock (_handOver)
        {
            _hasPending = false;
            _clear = true;
        }
        return true;
    }

    /// <summary>
    /// Decodes the JPEG in <see cref="_jpeg" /> into <see cref="_back" /> as Bgr32, turned and
    /// brightened in place.  Returns false for a frame that's empty or too large.
    /// </summary>
    private bool Decode(int length, out int width, out int height)
    {
        using MemoryStream stream = new(_jpeg, 0, length, writable: false);
        BitmapSource source = new JpegBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.None).Frames[0];
        if (source.Format != PixelFormats.Bgr32)
        {
            source = new FormatConvertedBitmap(source, PixelFormats.Bgr32, null, 0);
        }
        // Looked up each frame, so a body switched mid-session is turned by its own mount.
        var turn = _profiles is null ? 0 : CameraMounts.TurnOf(_profiles.MountOf(_camera.Status.Camera?.Model));
        if (turn != 0)
        {
            // A body set in a right-angle mount sends the frame lying on one edge.
            source = new TransformedBitmap(source, new RotateTransform(turn));
        }
        width = source.PixelWidth;
        height = source.PixelHeight;
        // Checked after the turn, since a quarter turn swaps width and height.
        if (width <= 0 || height <= 0 || (long)width * height > MaxPixels)
        {
            return false;
        }
        var stride = width * 4;
        var size = stride * height;
        // The buffer only grows: a smaller frame reuses the larger one, and only the first `size`
        // bytes are written and shown.
        if (_back.Length < size)
        {
            _back = new byte[size];
            Interlocked.Increment(ref _buffersMade);
        }
        source.CopyPixels(_back, stride, 0);
        Brighten(_back.AsSpan(0, size), width);

        // The look goes on after the brightening.
        GuestLook.Apply(_back.AsSpan(0, size), _look);
        return true;
    }

    // Lifts a dim live view for the bodies whose profile asks for it, the gain smoothed from
    // frame to frame.  A body the lift isn't wanted on carries no gain at all.
    private void Brighten(Span<byte> frame, int width)
    {
        if (_profiles is null || !_profiles.Brightens(_camera.Status.Camera?.Model))
        {
            _gain = null;
            return;
        }
        // Smoothed from the last gain, so one dark or bright frame doesn't make the picture
        // flicker.
        var target = LiveViewLift.Smooth(_gain, LiveViewLift.GainOf(frame, width));
        _gain = target;
        // Fill says whether the table does anything; when it doesn't, the frame's pass is skipped.
        if (LiveViewLift.Fill(_lift, target))
        {
            LiveViewLift.Apply(frame, _lift);
        }
    }

    private void Show()
    {
        // Reset first, so a frame decoded while this runs posts another Show instead of being
        // dropped.
        Volatile.Write(ref _posted, 0);
        int width, height;
        lock (_handOver)
        {
            if (_clear)
            {
                // The live view went: the picture is cleared, unless a frame from a new one has
                // arrived since.
                _clear = false;
                if (!_hasPending)
                {
                    Frame = null;
                    return;
                }
            }
            if (!_hasPending)
            {
                return; // the frame this was raised for has been shown already
            }
            // The buffer last shown goes back to be decoded into next.
            (_front, _pending) = (_pending, _front);
            width = _pendingWidth;
            height = _pendingHeight;
            _hasPending = false;
        }
        if (_disposed)
        {
            return;
        }
        var frame = Frame;
        if (frame is null || frame.PixelWidth != width || frame.PixelHeight != height)
        {
            frame = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgr32, null);
            Frame = frame;
        }
        // Stride is width × 4 for Bgr32; a 1920 × 1080 frame copies 7,680 bytes a row.
        frame.WritePixels(new(0, 0, width, height), _front, width * 4, 0);
    }

    // The JPEG read, and the three Bgr32 buffers that rotate: the decode writes into `_back`,
    // `_pending` waits to be shown, and `_front` was last written to the screen.  `_handOver` only
    // over the swaps and the pending size: the decode is the slow part and doesn't go near it.
    private byte[] _jpeg = [];
    private readonly object _handOver = new();
    private byte[] _back = [];
    private byte[] _pending = [];
    private byte[] _front = [];
    private int _pendingWidth;
    private int _pendingHeight;
    private bool _hasPending;
    private bool _clear;
    private int _buffersMade;

    /// <summary>
    /// Keeps the live view read for as long as its owner watches, and lets go the once, whoever
    /// calls <see cref="Dispose" /> first.
    /// </summary>
    private sealed class Watcher(GuestLiveView? liveView) : IDisposable
    {
        // Swapped to null first, so a second dispose can't let go twice.
        private GuestLiveView? _liveView = liveView;
        /// <summary>
        /// Exchange makes a second dispose, even from another thread, find null and do nothing.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _liveView, null)?.Unwatch();
    }
}
