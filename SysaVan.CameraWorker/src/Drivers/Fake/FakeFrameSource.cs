namespace SysaVan.CameraWorker.Drivers.Fake;

using System.IO;
using SysaVan.CameraWorker.LiveView;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Processing;

/// <summary>Where the fake driver's frames come from: a folder of JPEGs or generated text frames.</summary>
internal sealed class FakeFrameSource
{
    public const int LiveViewWidth = 960;
    public const int LiveViewHeight = 640;
    public const int StillWidth = 1800;
    public const int StillHeight = 1200;
    private const int LiveViewJpegQuality = 80;

    private readonly IReadOnlyList<string> _files;
    private readonly WorkerLog _log;
    private readonly Dictionary<string, FakeFrame?> _liveViewFrames = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _reported = new(StringComparer.OrdinalIgnoreCase); // warn once per bad file, not every frame
    private long _liveViewCount;
    private long _stillCount;

    public FakeFrameSource(string folder, WorkerLog log)
    {
        _log = log;
        _files = ListJpegs(folder, log);
    }

    public bool IsGenerated => _files.Count == 0;

    /// <summary>The next live view frame, loaded once per file and then reused.</summary>
    public FakeFrame NextLiveViewFrame()
    {
        // Wraps instead of throwing after long.MaxValue; FileFor's modulo then goes negative,
        // which only that far-off point would reach.
        var number = unchecked(++_liveViewCount);
        if (IsGenerated) return Draw(LiveViewWidth, LiveViewHeight, number);

        var path = FileFor(number);
        if (!_liveViewFrames.TryGetValue(path, out var frame))
        {
            frame = LoadLiveViewFrame(path);
            _liveViewFrames[path] = frame;
        }
        // A null entry is cached too, so a bad file is tried once and then drawn every time
        // without rereading.
        return frame ?? Draw(LiveViewWidth, LiveViewHeight, number);
    }

    /// <summary>Burst frame <paramref name="index"/>: the live view frame as-is from a real folder, or a drawn frame
    /// when the folder is empty.</summary>
    public FakeFrame BurstFrame(FakeFrame liveViewFrame, int index) =>
        IsGenerated ? Draw(LiveViewWidth, LiveViewHeight, index) : liveViewFrame;

    /// <summary>The next frame handed back as a "still": the file's JPEG as-is, or a drawn frame.</summary>
    public FakeFrame NextStill()
    {
        var number = unchecked(++_stillCount);
        if (IsGenerated) return Draw(StillWidth, StillHeight, number);

        // Stills are reread from disk each time and are never resized, so they keep the file's
        // full size and bytes.
        return TryReadJpeg(FileFor(number), out var jpeg, out var width, out var height)
            ? new FakeFrame(jpeg, width, height)
            : Draw(StillWidth, StillHeight, number);
    }

    /// <summary>
    /// Counters start at 1, so frame 1 maps to index 0; with 3 files, number 4 wraps back to index
    /// 0. The cast is safe because the remainder is below the file count.
    /// </summary>
    private string FileFor(long number) => _files[(int)((number - 1) % _files.Count)];

    /// <summary>The JPEG as-is, unless it's larger than the live view size — then decoded and re-encoded as a
    /// preview would be.</summary>
    private FakeFrame? LoadLiveViewFrame(string path)
    {
        if (!TryReadJpeg(path, out var jpeg, out var width, out var height)) return null;
        // Small enough files keep their original bytes, so no quality is lost by re-encoding.
        if (width <= LiveViewWidth && height <= LiveViewHeight) return new FakeFrame(jpeg, width, height);

        try
        {
            // Decoded at full size, then brought down to the live view bound.
            using var image = Image.Load(new MemoryStream(jpeg, writable: false));
            if (image.Width > LiveViewWidth || image.Height > LiveViewHeight)
                image.Mutate(x => x.Resize(new ResizeOptions { Mode = ResizeMode.Max, Size = new Size(LiveViewWidth, LiveViewHeight) }));
            using var resized = new MemoryStream();
            image.SaveAsJpeg(resized, new JpegEncoder { Quality = LiveViewJpegQuality });
            return new FakeFrame(resized.ToArray(), image.Width, image.Height);
        }
        catch (ImageFormatException e)
        {
            ReportOnce(path, $"Fake camera: couldn't decode {Path.GetFileName(path)} ({e.Message}); drawing frames instead");
            return null;
        }
    }

    /// <summary>The file's bytes plus its dimensions from the JPEG header, without decoding.</summary>
    private bool TryReadJpeg(string path, out byte[] jpeg, out int width, out int height)
    {
        width = height = 0;
        try
        {
            jpeg = File.ReadAllBytes(path);
            // Dimensions come from the header only; a file whose header parses but whose body is
            // broken passes here and fails later in decoding.
            if (JpegSize.TryRead(jpeg, out width, out height)) return true;
            ReportOnce(path, "Fake camera: " + Path.GetFileName(path) + " is not a readable JPEG; drawing frames instead");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            ReportOnce(path, $"Fake camera: couldn't read {Path.GetFileName(path)} ({e.Message}); drawing frames instead");
        }
        // Callers ignore jpeg on false, but an out parameter must still be assigned.
        jpeg = [];
        return false;
    }

    /// <summary>Log a per-file problem once: the same bad file may be read again and again, so without this the log
    /// fills with the same line.</summary>
    private void ReportOnce(string path, string message)
    {
        // Add returns false for a path already reported, so each file warns at most once whatever
        // the message.
        if (_reported.Add(path)) _log.Warn(message);
    }

    private static FakeFrame Draw(int width, int height, long number) => new(GeneratedFrame.Render(width, height, number), width, height);

    private static string[] ListJpegs(string folder, WorkerLog log)
    {
        // A blank folder setting means generated frames, without a warning.
        if (string.IsNullOrWhiteSpace(folder)) return [];
        if (!Directory.Exists(folder))
        {
            log.Warn($"Fake camera: folder '{folder}' not found; drawing frames instead");
            return [];
        }

        // Name order, so a folder of IMG_0001.JPG, IMG_0002.JPG… cycles in capture order.
        var files = Directory.EnumerateFiles(folder).Where(IsJpeg).Order(StringComparer.OrdinalIgnoreCase).ToArray();
        // An empty result switches the source to generated frames for its whole lifetime, because
        // the list is read only once.
        if (files.Length == 0) log.Warn($"Fake camera: no .jpg in '{folder}'; drawing frames instead");
        return files;
    }

    private static bool IsJpeg(string path)
    {
        var extension = Path.GetExtension(path);
        return extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase) || extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>One fake frame: JPEG bytes plus the pixel dimensions.</summary>
internal sealed record FakeFrame(byte[] Jpeg, int Width, int Height);
