using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using SysaVan.CameraWorker.Drivers.Canon.Native;
using SysaVan.CameraWorker.Ipc;

namespace SysaVan.CameraWorker.Probe;

/// <summary>
///     What one run of the probe did. Every step it took is in <see cref="Events" />.
/// </summary>
internal sealed class ProbeReport
{
    public string? Reason { get; set; }

    /// <summary>The machine-readable finding, if any.</summary>
    public string? Code { get; set; }

    /// <summary>The version of the worker that wrote this report.</summary>
    public string Worker { get; } = WorkerVersion.Current;

    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset? FinishedAt { get; set; }

    public ProbePlan? Plan { get; set; }

    public IReadOnlyList<CameraInfo>? Cameras { get; set; }
    public ProbeSnapshot? Before { get; set; }
    public ProbeConnected? Connected { get; set; }
    /// <summary>
    /// Settings, LiveView, Shots and PutBack start out null and must be set before the report is
    /// read or serialised.
    /// </summary>
    public List<ProbeSetting> Settings { get; set; } = null!;
    public string? SettingsError { get; set; }
    public List<ProbeLiveView> LiveView { get; set; } = null!;
    public List<ProbeShotSet> Shots { get; set; } = null!;
    public ProbeBurst? Burst { get; set; }
    public List<string> PutBack { get; set; } = null!;
    public ProbeSnapshot? After { get; set; }

    /// <summary>The event log, in order.</summary>
    public List<ProbeEvent> Events { get; } = [];

    /// <summary>The worker's own log lines from the run.</summary>
    public IReadOnlyList<string> Log { get; set; } = Array.Empty<string>();

    /// <summary>Every file the probe wrote.</summary>
    public List<string> Saved { get; } = [];

    /// <summary>
    /// Stays "running" until the run sets a final outcome, so a report saved partway through shows
    /// that it never finished.
    /// </summary>
    public string Outcome { get; set; } = "running";
}

/// <summary>
///     How the probe was asked to take its shots.
/// </summary>
internal sealed record ProbePlan
{
    /// <summary>The defaults: five shots and ten seconds of live view.</summary>
    public ProbePlan()
    {
        Shots = 5;
        LiveView = TimeSpan.FromSeconds(10);
        SmallLiveView = TimeSpan.FromSeconds(5);
        Burst = TimeSpan.FromSeconds(1);
        FocusLead = TimeSpan.FromSeconds(1);
        WatchAfterShot = TimeSpan.FromSeconds(1);
        CallTimeout = TimeSpan.FromSeconds(15);
        // The shot wait is the driver's own shot timeout plus five seconds, so the driver times
        // out first and its error is the one reported.
        ShotTimeout = SysaVan.CameraWorker.Drivers.Canon.CanonCameraDriver.ShotTimeout + TimeSpan.FromSeconds(5);
    }

    public int Shots { get; init; }
    public TimeSpan LiveView { get; init; }
    public TimeSpan SmallLiveView { get; init; }
    public TimeSpan Burst { get; init; }
    public TimeSpan FocusLead { get; init; }
    public TimeSpan WatchAfterShot { get; init; }
    public TimeSpan CallTimeout { get; init; }
    public TimeSpan ShotTimeout { get; init; }

    /// <summary>
    ///     The plan a worker's options ask for.
    /// </summary>
    public static ProbePlan From(WorkerOptions options) => new()
    {
        Shots = options.ProbeShots,
        LiveView = TimeSpan.FromSeconds(options.ProbeSeconds)
    };
}

/// <summary>
///     One moment in the probe's run: when it happened, what kind of thing it was, and its outcome.
/// </summary>
internal sealed record ProbeEvent(
    DateTimeOffset At,
    string Kind,
    string Code,
    string? Message = null,
    string? SessionId = null,
    int? ShotIndex = null,
    bool? Retryable = null);

/// <summary>A reading of the watched camera settings.</summary>
internal sealed class ProbeSnapshot
{
    /// <summary>Why the settings could not be read, when they could not.</summary>
    public string? Error { get; set; }
    /// <summary>
    /// These settings are read before and after the run, so the two snapshots can be compared.
    /// </summary>
    public static readonly EdsPropertyId[] Watched =
    [
        EdsPropertyId.SaveTo,
        EdsPropertyId.AutoPowerOff,
        EdsPropertyId.EvfOutputDevice,
        EdsPropertyId.EvfMode
    ];

    /// <summary>The readings by name.</summary>
    public SortedDictionary<string, string> Values { get; } = new(StringComparer.Ordinal);

    /// <summary>
    ///     The same readings as raw codes, kept off the JSON.
    /// </summary>
    [JsonIgnore]
    public Dictionary<EdsPropertyId, uint> Codes { get; } = new();
}

/// <summary>
///     What was true of the camera once it was connected.
/// </summary>
internal sealed class ProbeConnected
{
    public string Model { get; set; } = "";
    public string Serial { get; set; } = "";
    public string Firmware { get; set; } = "";

    public CameraCapabilities Capabilities { get; set; } = new();
    public int? Battery { get; set; }
    public string BatteryCode { get; set; } = "";
    public string AutoPowerOff { get; set; } = "";
    public int? VolumesListed { get; set; }
    public string? VolumesError { get; set; }
    public bool? CardIn { get; set; }
}

/// <summary>One camera setting, with its current value and the ones it will take.</summary>
internal sealed class ProbeSetting
{
    public string Name { get; set; } = "";
    public string Code { get; set; } = "";

    public string Desc { get; set; } = "";
    public IReadOnlyList<string> DescCodes { get; set; } = Array.Empty<string>();

    /// <summary>Null when the camera would not say what it is set to.</summary>
    public string? Value { get; set; }

    /// <summary>
    ///     What the camera would take, or null when it would not say.
    /// </summary>
    public IReadOnlyList<string>? Allowed { get; set; }
}

/// <summary>One live-view run and the frames it delivered.</summary>
internal sealed class ProbeLiveView
{
    public double Seconds { get; set; }
    public string Output { get; set; } = "";

    /// <summary>Null when the camera answered.</summary>
    public string? Error { get; set; }

    public long Frames { get; set; }
    public double Fps { get; set; }
    public double? FirstFrameMs { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public int FramesRead { get; set; }
    /// <summary>
    /// Repeats counts frames that came back unchanged from the one before, as opposed to
    /// FramesRead.
    /// </summary>
    public int Repeats { get; set; }
    public int? JpegBytesMin { get; set; }
    public int? JpegBytesMax { get; set; }
    public int? JpegBytesAverage { get; set; }
}

/// <summary>Every shot in the probe and how the run ended.</summary>
internal sealed class ProbeShotSet
{
    public List<ProbeShot> Shots { get; } = new();
    public bool LiveView { get; set; }
    public string? Error { get; set; }

    /// <summary>
    ///     Set when the run stopped short of its asked shots, saying which shot and why.
    /// </summary>
    public string? StoppedEarly { get; set; }
}

/// <summary>One shot.</summary>
internal sealed class ProbeShot
{
    public int Index { get; set; }

    public string? Focus { get; set; }
    public bool Fired { get; set; }
    public string? Error { get; set; }

    /// <summary>
    ///     Whether pressing again may fix the error.
    /// </summary>
    public bool? Retryable { get; set; }
    /// <summary>
    /// Time from pressing the shutter to the file being saved, in milliseconds.
    /// </summary>
    public double? PressToFileMs { get; set; }
    public long? FileBytes { get; set; }
    public int? Width { get; set; }
    public int? Height { get; set; }
    /// <summary>The orientation the camera wrote in the EXIF data.</summary>
    public int? ExifOrientation { get; set; }

    /// <summary>How many live-view frames arrived after the shot.</summary>
    public long? LiveViewFramesAfter { get; set; }
}

/// <summary>One short burst of live-view frames.</summary>
internal sealed class ProbeBurst
{
    public int DurationMs { get; set; }
    public int Frames { get; set; }
    public double Fps { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    /// <summary>What went wrong, when the burst failed.</summary>
    public string? Error { get; set; }
}
