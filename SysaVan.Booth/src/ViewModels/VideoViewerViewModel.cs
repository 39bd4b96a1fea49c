using System.Globalization;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Microsoft.Extensions.Logging;

namespace SysaVan.Booth.ViewModels;

/// <summary>
/// Runs one enlarged take. A GIF is its first frame, held still; a video loads and
/// plays. Opening another take, or Close, invalidates the load still running, so it
/// can never show a take that is no longer on screen.
/// </summary>
public sealed partial class VideoViewerViewModel : ObservableObject {
    private readonly TimeProvider _time;
    private readonly ILogger _log;
    private readonly Func<Action, Task> _uiInvoke;

    /// <summary>
    /// Bumped by every Open and Close. A GIF decode compares its captured value with this and drops
    /// its result when they differ.
    /// </summary>
    private int _generation;

    internal VideoViewerViewModel(TimeProvider time, ILogger log, Func<Action, Task> uiInvoke)
    {
        _time       = time;
        _log        = log;
        _uiInvoke   = uiInvoke;
    }

    [ObservableProperty]
    public partial bool IsOpen { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsPlayPause))]
    [NotifyPropertyChangedFor(nameof(ShowsStill))]
    public partial Uri? Source { get; set; }

    /// <summary>A GIF's first frame, which stays up while a video loads.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsStill))]
    public partial ImageSource? Still { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PlayPauseLabel))]
    public partial bool IsPlaying { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsStill))]
    public partial bool IsLoading { get; set; }

    /// <summary>
    /// The take's saved capture time in the booth's time zone, already formatted, or
    /// nothing when capture never recorded it.
    /// </summary>
    /// <remarks>Formatted at open rather than bound as a <c>DateTimeOffset</c>, for the
    /// reason <see cref="PrintPictureViewModel.TakenAt"/> gives.</remarks>
    [ObservableProperty]
    public partial string TimeDisplay { get; set; } = string.Empty;

    /// <summary>"Video" or "GIF": what the banner calls the take.</summary>
    [ObservableProperty]
    public partial string KindLabel { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string FileName { get; set; } = string.Empty;

    /// <summary>
    /// Set when the take's file is gone from this PC or cannot be shown; the play-pause
    /// button goes with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsPlayPause))]
    public partial string? Problem { get; set; }

    public bool ShowsPlayPause => Source is not null && Problem is null;

    public string PlayPauseLabel => IsPlaying ? "Pause" : "Play";

    /// <summary>Whether the first frame, rather than the player, is what shows.</summary>
    public bool ShowsStill => Still is not null && (Source is null || IsLoading);

    /// <summary>
    /// The first-frame decode behind the most recent <see cref="Open"/>. Internal so a
    /// test controls its timing instead of guessing it from the UI dispatcher.
    /// </summary>
    internal Task LastLoad { get; private set; } = Task.CompletedTask;

    public void Open(PrintPictureViewModel picture, string? path) {
        ArgumentNullException.ThrowIfNull(picture);

        // Captured before any await, so the decode below can tell if it has been superseded.
        var generation = ++_generation;
        var gif        = picture.Motion == PictureMotion.Gif;

        KindLabel = gif ? "GIF" : "Video";
        FileName  = picture.Name;
        TimeDisplay = picture.TakenAt is { } taken
            ? TimeZoneInfo.ConvertTime(taken, _time.LocalTimeZone)
                .ToString("h:mm tt", CultureInfo.InvariantCulture)
            : string.Empty;
        // Every field is reset before the path check, so nothing from the previous take leaks into
        // this one, even when the file is missing.
        Problem   = null;
        // The picture's thumbnail shows at once, and ShowsStill keeps it up while a video loads or
        // a GIF decodes.
        Still     = picture.Picture;
        Source    = null;
        IsPlaying = false;
        IsLoading = false;
        IsOpen    = true;

        if (string.IsNullOrEmpty(path)) {
            Problem = gif ? "This GIF's file isn't on this PC." : "This video's file isn't on this PC.";
            // Set on each early return too, so a test awaiting LastLoad never waits on an earlier
            // take's decode.
            LastLoad = Task.CompletedTask;
            return;
        }

        if (gif) {
            LastLoad = ShowFirstFrameAsync(path, generation);
            return;
        }

        // Loading is set before Source so ShowsStill stays true from the moment the player gets
        // the Uri until MediaOpened clears it.
        IsLoading = true;
        IsPlaying = true;
        // Absolute only; a relative path throws UriFormatException here.
        Source    = new Uri(path, UriKind.Absolute);
        LastLoad  = Task.CompletedTask;
    }

    [RelayCommand]
    private void Close() {
        ++_generation;
        IsOpen    = false;
        IsPlaying = false;
        IsLoading = false;
        Source    = null;
        Still     = null;
        Problem   = null;
        TimeDisplay = string.Empty;
        KindLabel = string.Empty;
        FileName  = string.Empty;
    }

    [RelayCommand]
    private void TogglePlay() {
        // With no source, or once a problem is set, there is nothing to play, so the command does
        // nothing.
        if (!ShowsPlayPause) {
            return;
        }
        IsPlaying = !IsPlaying;
    }

    /// <summary>
    /// Called from the code-behind's MediaOpened handler.
    /// </summary>
    internal void PlayerOpened(Uri source) {
        // Events from a player still finishing an earlier take carry its old Uri and are ignored.
        if (IsOpen && source is not null && source == Source) {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Called from the code-behind's MediaFailed handler. A failed take would otherwise sit
    /// on a black tile, because the controls hide while loading is still set.
    /// </summary>
    internal void PlayerFailed(Uri source, Exception error) {
        // Ignores failures from a source that is no longer current, so a stale error cannot blank
        // the take now on screen.
        if (!IsOpen || source is null || source != Source) {
            return;
        }

        _log.LogWarning(error, "Dashboard: couldn't play {File}", FileName);
        IsLoading = false;
        IsPlaying = false;
        // Clearing Source hides the player and lets ShowsStill bring the thumbnail back beside the
        // message.
        Source    = null;
        Problem   = "Can't play this video.";
    }

    /// <summary>
    /// A GIF's first frame, decoded off the UI thread.
    /// </summary>
    private async Task ShowFirstFrameAsync(string path, int generation) {
        IsLoading = true;

        ImageSource? frame = null;
        try {
            // ConfigureAwait(false) means the rest runs off the UI thread, so every property
            // change goes through _uiInvoke.
            frame = await Task.Run(() => FirstFrame(path)).ConfigureAwait(false);
        }
        catch (Exception ex) {
            _log.LogWarning(ex, "Dashboard: couldn't show the GIF {File}", path);
        }

        await _uiInvoke(() => {
            // Open or Close ran during the decode; writing now would put another take's frame or
            // error on screen.
            if (generation != _generation) {
                return;
            }
            IsLoading = false;
            if (frame is not null) {
                Still = frame;
            }
            else if (Still is null) {
                Problem = "Can't show this GIF.";
            }
        }).ConfigureAwait(false);
    }

    private static BitmapSource FirstFrame(string path) {
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole file during EndInit, so the file is not kept open; Freeze lets
        // the bitmap built on a worker thread be used on the UI thread.
        image.CacheOption      = BitmapCacheOption.OnLoad;
        image.UriSource        = new Uri(path, UriKind.Absolute);
        image.EndInit();
        image.Freeze();

        return image;
    }
}
