using System.Globalization;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Services.Imaging;

namespace SysaVan.Booth.ViewModels;

/// <summary>
/// The full-screen photo viewer a window hosts over its tiles. Holds what the
/// viewer looks like right now — which photo, whether it's zoomed, whether a
/// full-size render is still coming — and the one load in flight so an older
/// one can't paint over a newer one.
/// </summary>
/// <remarks>
/// The host is asked every time rather than cached at open: its tiles and
/// whether it is view-only can change while the viewer is on screen.
/// </remarks>
public sealed partial class PhotoViewerViewModel : ObservableObject
{
    // The fit render: enough that zoomed-out it still looks sharp in the
    // viewport, small enough that switching photose is quick.
    /// <summary>The longest edge of the fitted render of a photo.</summary>
    public const int FitLongEdge = 2560;

    /// <summary>
    /// The longest edge of a 100% render. Far below anything a camera shoots
    /// and far above anything a viewport fits — so "100%" really is what the
    /// camera took, while a stray giant JPEG can't exhaust the tablet.
    /// </summary>
    public const int FullLongEdgeCap = 8192;

    private readonly IPhotoViewerHost _host;
    private readonly IPhotoImageLoader _loader;
    private readonly ILogger _log;
    /// <summary>
    /// Runs an action on the UI thread and completes when it has run. LoadAsync awaits it, so
    /// LastLoad covers the screen update too.
    /// </summary>
    private readonly Func<Action, Task> _uiInvoke;
    /// <summary>
    /// Incremented on every open, step and close. Only the render started under the current value
    /// may touch the screen.
    /// </summary>
    private int _generation;

    [ObservableProperty]
    public partial bool IsOpen { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(KindLabel))]
    [NotifyPropertyChangedFor(nameof(TimeDisplay))]
    [NotifyPropertyChangedFor(nameof(FileName))]
    [NotifyPropertyChangedFor(nameof(ShowsPrint))]
    public partial PrintPhotoTileViewModel? Current { get; set; }

    [ObservableProperty]
    public partial ImageSource? FitImage { get; set; }

    [ObservableProperty]
    public partial ImageSource? FullImage { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ZoomLabel))]
    public partial bool IsZoomed { get; set; }

    [ObservableProperty]
    public partial bool IsLoading { get; set; }

    [ObservableProperty]
    public partial string? Problem { get; set; }

    [ObservableProperty]
    public partial string? StatusMessage { get; set; }

    /// <summary>The pixel size of the render on show.</summary>
    [ObservableProperty]
    public partial string SizeLabel { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string PositionLabel { get; set; } = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PreviousCommand))]
    public partial bool CanGoPrevious { get; set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(NextCommand))]
    public partial bool CanGoNext { get; set; }

    /// <summary>
    /// How many device pixels one viewport pixel is: the monitor's DPI scale.
    /// The view fills it once the window exists; until then a 100%-scale
    /// monitor is the guess.
    /// </summary>
    public double DpiScale { get; set; } = 1.0;

    /// <summary>
    /// The render last kicked off, so a caller can wait for the photo instead
    /// of guessing how long one takes.
    /// </summary>
    internal Task LastLoad { get; private set; } = Task.CompletedTask;

    internal PhotoViewerViewModel(
        IPhotoViewerHost host,
        IPhotoImageLoader loader,
        ILogger log,
        Func<Action, Task> uiInvoke)
    {
        _host = host;
        _loader = loader;
        _log = log;
        _uiInvoke = uiInvoke;
    }

    /// <summary>"100%" at rest; "Fit" rings you back out after a zoom.</summary>
    public string ZoomLabel => IsZoomed ? "Fit" : "100%";

    /// <summary>The capture time, as the tile shows it.</summary>
    public string TimeDisplay => Current?.TimeDisplay ?? string.Empty;

    /// <summary>Which file this is, for the caption.</summary>
    public string FileName => Current?.FileName ?? string.Empty;

    /// <summary>What kind of photo this is, for the caption.</summary>
    public string KindLabel => Current?.Kind switch
    {
        PhotosFilter.Prints => "Print",
        PhotosFilter.Ai => "AI photo",
        _ => "Photo",
    };

    /// <summary>
    /// Whether the caption offers a Print button: only outside view-only, and
    /// only for a photo whose tile says it can print — the same bar a tile's
    /// own button clears.
    /// </summary>
    public bool ShowsPrint => !_host.ViewOnly && (Current?.CanPrint ?? false);

    /// <summary>
    /// Opens the pane over <paramref name="tile"/> — a photo in
    /// <see cref="IPhotoViewerHost.VisibleTiles"/> — at the fitted render.
    /// This is the one way onto it, so nowhere else sets
    /// <see cref="IsOpen"/> to true.
    /// </summary>
    public void Open(PrintPhotoTileViewModel tile)
    {
        ArgumentNullException.ThrowIfNull(tile);
        // Set before Show, so UpdatePosition and OnTilesChanged treat the pane as open from the
        // first frame.
        IsOpen = true;
        Show(tile);
    }

    [RelayCommand]
    private void Close()
    {
        // First, so a render still in flight won't paint over a closed pane.
        Interlocked.Increment(ref _generation);
        IsOpen = false;
        IsZoomed = false;
        IsLoading = false;
        Current = null;
        FitImage = null;
        FullImage = null;
        Problem = null;
        StatusMessage = null;
        SizeLabel = string.Empty;
        PositionLabel = string.Empty;
    }

    [RelayCommand(CanExecute = nameof(CanGoPrevious))]
    private void Previous() => Step(-1);

    [RelayCommand(CanExecute = nameof(CanGoNext))]
    private void Next() => Step(1);

    /// <summary>Turns 100% on (loading its render) or back off.</summary>
    [RelayCommand]
    private void ToggleZoom()
    {
        if (IsZoomed)
        {
            // Leaves FullImage in place so a later zoom on this photo needs no new load.
            IsZoomed = false;
            return;
        }

        var tile = Current;
        // A photo that couldn't even fit-render, or has no file, is not offered a 100% load.
        if (tile is null || Problem is not null)
        {
            return;
        }
        IsZoomed = true;
        // FullImage survives un-zooming, so zooming back into the same photo reuses the render.
        // Show clears it on every switch, so it never belongs to another photo.
        if (FullImage is null)
        {
            // Only the 100% render uses the monitor's DpiScale, so one image pixel lands on one
            // device pixel. The fit render passes 1.0. For example, at a DPI scale of 1.5 the
            // request is the capped longest edge at 1.5 device pixels per viewport pixel.
            LastLoad = LoadAsync(tile, FullLongEdgeCap, DpiScale, full: true);
        }
    }

    /// <summary>
    /// Prints what the viewer is showing — through the same path a tile's
    /// own button takes (<see cref="IPhotoViewerHost.PrintOneAsync"/>) — and
    /// says what came of it.
    /// </summary>
    [RelayCommand]
    private async Task PrintAsync()
    {
        var tile = Current;
        if (tile is null || !ShowsPrint)
        {
            return;
        }

        // The print may finish after the user has stepped to another photo or closed the pane, so
        // the result is matched against the tile that was printed.
        var message = await _host.PrintOneAsync(tile);
        // Only if this is still the photo on show.
        if (Current == tile)
        {
            StatusMessage = message;
        }
    }

    /// <summary>
    /// Called when <see cref="IPhotoViewerHost.VisibleTiles"/> changes. A change
    /// before the pane opens needs nothing here — <see cref="Open"/> reads the
    /// tiles again.
    /// </summary>
    internal void OnTilesChanged()
    {
        if (IsOpen)
        {
            UpdatePosition();
            // Whether this photo can print may have moved with the tiles.
            OnPropertyChanged(nameof(ShowsPrint));
        }
    }

    private void Step(int by)
    {
        var tiles = _host.VisibleTiles;
        // A closed pane, or a photo no longer in the list, gives -1 and the step does nothing.
        var from = Current is null ? -1 : IndexOf(tiles, Current);
        var to = from + by;
        // Stepping past either end is ignored rather than wrapped. With 3 tiles at index 2, Next
        // gives 3, which is out of range, so nothing happens.
        if (from < 0 || to < 0 || to >= tiles.Count)
        {
            return;
        }
        Show(tiles[to]);
    }

    /// <summary>
    /// Points the viewer at a tile: instantly with the thumbnail so the screen
    /// is never black, then with a fitted render. Zoom resets — switching
    /// photose is a fresh look.
    /// </summary>
    private void Show(PrintPhotoTileViewModel tile)
    {
        // Bumped before Current changes, so any render already in flight fails its check even if
        // it completes during the lines below.
        Interlocked.Increment(ref _generation);
        Current = tile;
        IsZoomed = false;
        FullImage = null;
        Problem = null;
        StatusMessage = null;
        SizeLabel = string.Empty;

        // The thumbnail is already in memory, so a photo is never a black
        // rectangle, however slow the decode.
        FitImage = tile.Thumbnail;
        UpdatePosition();

        LastLoad = LoadAsync(tile, FitLongEdge, 1.0, full: false);
    }

    private async Task LoadAsync(PrintPhotoTileViewModel tile, int maxLongEdge, double dpiScale, bool full)
    {
        // Taken before the first await so it matches the generation that Show or ToggleZoom
        // started under. Show and Close bump the counter, so a differing value at the end means
        // this render is stale.
        var generation = Volatile.Read(ref _generation);

        // A photo with no file here can't be rendered; without this the screen
        // would sit on the thumbnail forever.
        var path = _host.SourcePathFor(tile);
        // Reached synchronously before any await, so these assignments run on the caller's thread,
        // which is the UI thread for Show and ToggleZoom.
        if (path is null)
        {
            Problem = "This photo's file isn't on this PC.";
            IsLoading = false;
            return;
        }

        IsLoading = true;
        LoadedPhoto? photo = null;
        try
        {
            // Passing no token means a superseded render is never cancelled. It runs to the end
            // and is then dropped by the generation check below.
            photo = await _loader.LoadAsync(path, maxLongEdge, dpiScale, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Photos: couldn't show {File} ({What})", tile.FileName, full ? "full size" : "fitted");
        }

        // The loader's continuation may resume off the UI thread because of ConfigureAwait(false),
        // so every property change after the await goes through _uiInvoke. Bound properties are
        // only ever set on the dispatcher.
        await _uiInvoke(() =>
        {
            // A newer open owns the screen now: this render is for a photo the
            // user has moved past, so it goes rather than overwriting.
            if (generation != Volatile.Read(ref _generation) || Current != tile)
            {
                return;
            }
            IsLoading = false;
            // A null here means the loader threw and the catch above logged it. The fit and full
            // cases fail differently because only a fit failure leaves the screen without a real
            // render.
            if (photo is null)
            {
                if (full)
                {
                    // The fit render is already up, so fall back to it and
                    // say that 100% didn't work.
                    IsZoomed = false;
                    StatusMessage = "Can't show this photo at 100%.";
                }
                else
                {
                    Problem = "Can't show this photo.";
                }
                return;
            }

            // Invariant culture keeps the digits free of locale grouping, for example "6000 ×
            // 4000".
            SizeLabel = string.Create(CultureInfo.InvariantCulture, $"{photo.PixelWidth} × {photo.PixelHeight}");
            if (full)
            {
                FullImage = photo.Image;
            }
            else
            {
                FitImage = photo.Image;
            }
        }).ConfigureAwait(false);
    }

    private void UpdatePosition()
    {
        var tiles = _host.VisibleTiles;
        var at = Current is null ? -1 : IndexOf(tiles, Current);
        // Shown 1-based. At index 0 of 5 tiles it reads "1 of 5". A photo missing from the list
        // shows no position.
        PositionLabel = at < 0 ? string.Empty : string.Create(CultureInfo.InvariantCulture, $"{at + 1} of {tiles.Count}");
        CanGoPrevious = at > 0;
        // An empty list or a missing photo gives -1, so both directions turn off.
        CanGoNext = at >= 0 && at < tiles.Count - 1;
    }

    private static int IndexOf(IReadOnlyList<PrintPhotoTileViewModel> tiles, PrintPhotoTileViewModel tile)
    {
        for (var i = 0; i < tiles.Count; i++)
        {
            // By identity first, then by LocalMediaKey: the host's list can
            // rebuild a tile between the decision and the open, and an
            // instance match alone would then miss it.
            if (tiles[i] == tile || string.Equals(tiles[i].LocalMediaKey, tile.LocalMediaKey, StringComparison.Ordinal))
            {
                return i;
            }
        }
        return -1;
    }
}
