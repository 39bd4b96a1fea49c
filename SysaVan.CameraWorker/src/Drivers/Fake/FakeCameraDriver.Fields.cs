using SysaVan.CameraWorker.Ipc;

namespace SysaVan.CameraWorker.Drivers.Fake;

// The camera's constants and the records the driver works with, kept apart from its behaviour.
internal sealed partial class FakeCameraDriver
{
    /// <summary>
    /// 50 ms gives 20 live view frames a second, which is also the burst rate.
    /// </summary>
    public static readonly TimeSpan DefaultLiveViewInterval = TimeSpan.FromMilliseconds(50);
    /// <summary>
    /// 1 is fit; SetEvfZoom accepts only these values.
    /// </summary>
    public static readonly IReadOnlyList<int> ZoomSteps = [1, 5, 10];

    /// <summary>No movie-mode settings.</summary>
    private static readonly IReadOnlyDictionary<string, string> NoMovieValues =
        new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// The properties the camera reports, each with its starting value and the values it allows.
    /// </summary>
    private static readonly CameraProperty[] _defaultProperties =
    [
        Property("aeMode", "M", "P", "M"),
        Property("aperture", "f/5.6", "f/2.8", "f/4.0", "f/5.6", "f/8.0", "f/11"),
        Property("shutterSpeed", "1/125", "1/60", "1/125", "1/200", "1/250"),
        Property("iso", "400", "100", "200", "400", "800", "1600"),
        Property("whiteBalance", "auto", "auto", "daylight", "flash", "kelvin"),
        Property("colorTemperature", "5500", "3200", "4300", "5500", "6500"),
        Property("exposureCompensation", "0", "-1", "-2/3", "-1/3", "0", "+1/3", "+2/3", "+1"),
        Property("imageQuality", "large-fine", "large-fine", "medium-fine", "small-fine"),
    ];

    private static readonly CameraCapabilities _capabilities = new()
    {
        LiveView = true,
        PreTrigger = false,
        Burst = true,
        Movie = true,
        Properties = _defaultProperties.Select(p => p.Name).ToArray(),
    };

    /// <summary>
    /// The clips a take comes from, built into the worker: 3 s at 30 fps for a video, 2 s at 60 fps
    /// for a boomerang and 2 s at the slow-motion rate. Public so a test can check a take against them.
    /// </summary>
    public static readonly FakeClip VideoClip = new("fake-video-30fps.mp4", 192, 108, 30, 3000);
    public static readonly FakeClip BoomerangClip = new("fake-video-60fps.mp4", 192, 108, 60, 2000);
    public static readonly FakeClip SlowmoClip = new("fake-slowmo-hfr.mp4", 192, 108, SlowmoFps, 2000);

    /// <summary>
    /// One shot taken, waiting for the next pump to save it.
    /// </summary>
    private sealed record PendingShot(string SessionId, int ShotIndex, DateTimeOffset ShutterAt);

    /// <summary>
    /// A burst in progress, collecting its frames on the worker's thread.
    /// </summary>
    private sealed class RunningBurst(string sessionId, string folder, int frameCount)
    {
        public string SessionId { get; } = sessionId;
        public string Folder { get; } = folder;
        public int FrameCount { get; } = frameCount;
        public int Width { get; set; }
        public int Height { get; set; }
        public List<string> Frames { get; } = [];
    }

    /// <summary>
    /// A clip a movie recording writes, read from the worker's built-in resources.
    /// </summary>
    public sealed record FakeClip(string Name, int Width, int Height, double Fps, int FilmedMs);

    /// <summary>
    /// A movie the worker is switching itself into, prepared between pumps.
    /// </summary>
    private sealed record PendingPrepare(string SessionId, string Purpose, IReadOnlyDictionary<string, string> Values);

    /// <summary>
    /// A recording on the worker's thread.
    /// </summary>
    private sealed class Recording(string sessionId, FakeClip clip, TimeSpan longest)
    {
        public string SessionId { get; } = sessionId;
        public FakeClip Clip { get; } = clip;
        public TimeSpan Longest { get; } = longest;
        public DateTimeOffset? StartedAt { get; set; }
        public bool StopAsked { get; set; }
    }
}
