using System.Collections.Generic;

namespace SysaVan.Booth.Services.Capture.Studio;

/// <summary>Get ready: the lead-in before the first shot.</summary>
public sealed record StudioGetReadySettings : StudioStepSettings
{
    /// <summary>
    /// Passes true to the base, as Take Photos and Share do; Review and Thank You pass false. What
    /// the flag governs lives in the base record.
    /// </summary>
    public StudioGetReadySettings() : base(true) { }

    /// <summary>Lead-in delay before the first shot.</summary>
    public int Seconds { get; init; } = 2;
}

/// <summary>Take photos: capture mode and sequence.</summary>
public sealed record StudioTakePhotosSettings : StudioStepSettings
{
    /// <summary>
    /// Photos is nullable with no default, so a missing count stays null instead of becoming zero.
    /// </summary>
    public StudioTakePhotosSettings() : base(true) { }

    /// <summary>Capture mode.</summary>
    public string Mode { get; init; } = "photos";

    /// <summary>Photo count per sequence.</summary>
    public int? Photos { get; init; }

    /// <summary>Countdown before each shot, in seconds.</summary>
    public int CountdownSeconds { get; init; } = 3;

    /// <summary>Countdown readout style.</summary>
    public string CountdownStyle { get; init; } = "numerals";

    /// <summary>How long each shot is shown after capture.</summary>
    public int QuickViewSeconds { get; init; } = 3;

    /// <summary>Mirror the camera feed, as a selfie.</summary>
    public bool Mirror { get; init; } = true;

    /// <summary>Default look.</summary>
    public string Look { get; init; } = "color";

    /// <summary>Looks the guest may choose.</summary>
    public IReadOnlyList<string> LookOptions { get; init; } = _defaultLookOptions;

    /// <summary>Glam smoothing strength.</summary>
    public int GlamStrength { get; init; } = 50;

    /// <summary>Loop speed for boomerang and GIF captures, in milliseconds per frame.</summary>
    public int GifFrameMs { get; init; } = 500;

    /// <summary>Retakes allowed.</summary>
    public int? Retakes { get; init; } = 2;

    /// <summary>Play the shutter sound on each capture.</summary>
    public bool CameraSounds { get; init; } = true;

    /// <summary>Length of the video clip, in seconds.</summary>
    public int VideoSeconds { get; init; } = 10;

    /// <summary>Record sound with the video clip.</summary>
    public bool VideoSound { get; init; } = true;

    /// <summary>Length of the slow-motion take, in seconds.</summary>
    public int SlowmoSeconds { get; init; } = 3;

    /// <summary>
    /// Declared after LookOptions but still usable as its default: static fields are set before any
    /// instance is built, so records never see null here.
    /// </summary>
    private static readonly IReadOnlyList<string> _defaultLookOptions = new[] { "color", "bw", "sepia", "vivid" };
}

/// <summary>Review: how long the guest has to pick their best shot.</summary>
public sealed record StudioReviewSettings : StudioStepSettings
{
    /// <summary>
    /// Passes false to the base, unlike Get Ready, Take Photos and Share.
    /// </summary>
    public StudioReviewSettings() : base(false) { }

    /// <summary>Seconds before the session times out during Review.</summary>
    public int Seconds { get; init; } = 15;
}

/// <summary>Share: timeout and copy limit.</summary>
public sealed record StudioShareSettings : StudioStepSettings
{
    /// <summary>
    /// Share's timeout default of 60 seconds is four times the 15-second Review timeout.
    /// </summary>
    public StudioShareSettings() : base(true) { }

    /// <summary>Seconds before the session times out during Share.</summary>
    public int TimeoutSeconds { get; init; } = 60;

    /// <summary>Most copies per share.</summary>
    public int CopiesMax { get; init; } = 2;
}

/// <summary>Thank You: how long the farewell stays up.</summary>
public sealed record StudioThankYouSettings : StudioStepSettings
{
    /// <summary>
    /// Passes false to the base, like Review.
    /// </summary>
    public StudioThankYouSettings() : base(false) { }

    /// <summary>Seconds before the farewell moves on.</summary>
    public int Seconds { get; init; } = 4;
}
