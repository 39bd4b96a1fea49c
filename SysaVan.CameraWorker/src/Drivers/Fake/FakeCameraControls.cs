using System.Globalization;

namespace SysaVan.CameraWorker.Drivers.Fake;

/// <summary>
/// The triggers a dev or test opens or closes while the fake worker runs: a
/// file in the worker's folder unplugged/busied/emptied the camera, or gave the
/// dial hook a photo.
/// </summary>
internal sealed class FakeCameraControls
{
    public const string UnplugFile = "unplug";

    public const string BusyFile = "busy";

    public const string NoCardFile = "nocard";

    public const string DialPhotoFile = "dial-photo";

    /// <summary>
    /// Holds the focus open for a positive number of seconds written in the file.
    /// </summary>
    public const string SlowFocusFile = "slow-focus";

    /// <summary>
    /// A real camera finishes half-pressed focus in milliseconds. The cap keeps a stray
    /// file from wedging the worker for minutes; anything non-numeric, not positive or
    /// above the cap falls back to the default.
    /// </summary>
    public const int MaxSlowFocusSeconds = 120;

    public static readonly TimeSpan CheckInterval = TimeSpan.FromMilliseconds(250);

    public static readonly TimeSpan DefaultSlowFocus = TimeSpan.FromSeconds(12);

    private readonly string? _folder;

    private readonly TimeProvider _time;

    /// <summary>
    /// MinValue makes the very first CheckIfDue probe at once.
    /// </summary>
    private DateTimeOffset _nextCheckAt = DateTimeOffset.MinValue;

    public FakeCameraControls(string folder, TimeProvider time)
    {
        // A blank folder turns every trigger off for good: CheckIfDue and CheckNow both skip,
        // leaving all flags false and SlowFocus null.
        _folder = string.IsNullOrWhiteSpace(folder) ? null : folder;
        _time = time;
    }

    public bool Unplugged { get; private set; }

    public bool Busy { get; private set; }

    public bool NoCard { get; private set; }

    public bool DialPhoto { get; private set; }

    /// <summary>
    /// The armed focus beat, or null when no slow-focus file is present.
    /// </summary>
    public TimeSpan? SlowFocus { get; private set; }

    /// <summary>
    /// Rate-limited for the worker's pump loop: file probing is disk IO.
    /// </summary>
    public void CheckIfDue()
    {
        if (_folder is not null && _time.GetUtcNow() >= _nextCheckAt)
        {
            CheckNow();
        }
    }

    public void CheckNow()
    {
        if (_folder is null)
        {
            return;
        }

        // The next check is due one interval after this one, even when CheckNow is called
        // directly, so a forced check also restarts the CheckIfDue clock.
        _nextCheckAt = _time.GetUtcNow() + CheckInterval;
        Unplugged = File.Exists(Path.Combine(_folder, UnplugFile));
        Busy = File.Exists(Path.Combine(_folder, BusyFile));
        NoCard = File.Exists(Path.Combine(_folder, NoCardFile));
        DialPhoto = File.Exists(Path.Combine(_folder, DialPhotoFile));
        // Each check rereads the file, so editing the number while it is present changes the focus
        // beat on the next check.
        SlowFocus = ReadSlowFocus(Path.Combine(_folder, SlowFocusFile));
    }

    /// <summary>
    /// A file that is present always yields a beat: with "0", "abc", "-5" or "500" it is the
    /// 12-second default, and with "30" it is 30 seconds.
    /// </summary>
    private static TimeSpan? ReadSlowFocus(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            // Plain decimal seconds ("12"), strict: no signs, no thousands separators ("1,000").
            return int.TryParse(
                       File.ReadAllText(path).Trim(),
                       NumberStyles.None,
                       CultureInfo.InvariantCulture,
                       out var seconds)
                   && seconds is > 0 and <= MaxSlowFocusSeconds
                ? TimeSpan.FromSeconds(seconds)
                : DefaultSlowFocus;
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
        {
            // A scratch folder that changed mid-read: the dev hook still meant "slow".
            return DefaultSlowFocus;
        }
    }
}
