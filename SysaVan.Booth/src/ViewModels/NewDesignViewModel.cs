/*
 * Drives a page that turns picked booth photos into new designs. OpenAsync resets the page, may
 * sync a past event, and finds the usable photos and the style. It then composes the first photo
 * that can be made and shows it as a before/after preview. MakeAsync composes and saves the
 * remaining photos on a background task, reusing the preview's JPEG for the previewed photo, and
 * after a run that wasn't stopped and saved at least one design it may upload, print and export
 * the saved designs before writing a one-line summary into Footer. Every async step captures the
 * generation that Reset returns and drops its results if _generation has moved on, which is how
 * Close, Dismiss or a reopen silence stale work.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Services;
using SysaVan.Booth.Services.Capture.NewDesigns;
using SysaVan.Booth.Services.Export;

namespace SysaVan.Booth.ViewModels;

/// <summary>
/// The on-screen new design: the photos that were picked, the style they're made in, the run
/// that makes them, and the page that shows the result.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="_request"/> is set when a design opens, and the work itself is done by
/// <see cref="INewDesignMaker"/>.
/// </para>
/// <para>
/// <b>Close</b> cancels a run that's still making. A run that was cancelled says so, and says
/// what it did make.
/// </para>
/// </remarks>
public sealed partial class NewDesignViewModel : ObservableObject
{
    /// <summary>
    /// The height the preview is decoded down to, rather than decoding the camera's full frame.
    /// </summary>
    private const int PreviewDecodeHeight = 480;

    private readonly INewDesignMaker _maker;
    private readonly ISyncService _sync;
    private readonly IFolderPicker _picker;
    private readonly EventExporter _exporter;
    private readonly IFolderLauncher _launcher;
    /// <summary>
    /// Null when no uploads service is given; then the upload option never shows and UploadAsync
    /// returns no lines.
    /// </summary>
    private readonly INewDesignUploads _uploads;
    private readonly ILogger<NewDesignViewModel> _log;

    /// <summary>
    /// Null between a Reset and the next OpenAsync; MakeAsync and OpenFolder read it into a local
    /// first and do nothing while it's null.
    /// </summary>
    private NewDesignRequest? _request;
    /// <summary>
    /// Photos that exist and weren't in removed sessions when the page was prepared, in pick order.
    /// </summary>
    private readonly List<NewDesignPhoto> _photos = [];
    /// <summary>
    /// Photos whose compose failed while the preview was being looked for, with the reason;
    /// MakeAsync skips them and counts their reasons among its failures.
    /// </summary>
    private readonly Dictionary<NewDesignPhoto, string> _cantMake = [];
    /// <summary>
    /// Set only when the style result is Ready; CanMake needs it, so an unusable style keeps Make
    /// disabled.
    /// </summary>
    private NewDesignStyle? _style;

    /// <summary>The photo the preview was made from.</summary>
    private NewDesignPhoto? _previewPhoto;

    /// <summary>
    /// The bytes the preview was made as, so making that photo saves them instead of composing it
    /// again.
    /// </summary>
    private byte[]? _previewJpeg;

    /// <summary>
    /// The current run's cancel, set from the start of the making loop until it ends; while it's
    /// set, Close cancels instead of closing.
    /// </summary>
    private Action? _cancelRun;
    /// <summary>
    /// Bumped by each Reset; async steps compare their captured copy with it to see whether the
    /// page was closed or reopened meanwhile.
    /// </summary>
    private int _generation;

    [ObservableProperty] private bool _isOpen;
    [ObservableProperty] private string _title = "New design";
    [ObservableProperty] private string? _eventName;

    /// <summary>
    /// These flags feed CanMake, so each change re-queries MakeCommand's CanExecute.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(MakeCommand))]
    private bool _isPreparing;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(MakeCommand))]
    private bool _isMaking;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(MakeCommand))]
    private bool _isDone;

    /// <summary>Set when there's nothing to show and nothing to make, and says why.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(MakeCommand))]
    [NotifyPropertyChangedFor(nameof(HasProblem))]
    private string? _problem;

    public bool HasProblem => Problem != null;

    [ObservableProperty] private ImageSource? _before;
    [ObservableProperty] private ImageSource? _after;

    /// <summary>Set when the preview still made a look that wasn't saved at the time.</summary>
    [ObservableProperty] private string? _looksNote;

    /// <summary>
    /// OpenAsync sets this to CanPrint, so printing starts off when the request has no print line.
    /// </summary>
    [ObservableProperty] private bool _printThem = true;
    [ObservableProperty] private string _printLabel = "Print them";
    [ObservableProperty] private bool _canPrint;

    /// <summary>
    /// Cleared by each Reset; when on, a finished run asks for a folder after saving.
    /// </summary>
    [ObservableProperty] private bool _exportThem;

    /// <summary>
    /// True for a live event with uploads available, when at least one of the photos may go to
    /// the gallery.
    /// </summary>
    [ObservableProperty] private bool _showsUpload;

    /// <summary>
    /// Only acted on when ShowsUpload is also true.
    /// </summary>
    [ObservableProperty] private bool _uploadThem;
    [ObservableProperty] private string _uploadLabel = "Upload them to the gallery";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(MakeCommand))]
    private string _makeLabel = "Make";

    [ObservableProperty] private string? _footer;

    [ObservableProperty] private bool _canOpenFolder;

    /// <summary>
    /// Only the maker and logger are required; leaving out the others turns off syncing, exporting,
    /// opening the folder or uploading.
    /// </summary>
    public NewDesignViewModel(
        INewDesignMaker maker,
        ILogger<NewDesignViewModel> log,
        ISyncService? sync = null,
        IFolderPicker? picker = null,
        EventExporter? exporter = null,
        IFolderLauncher? launcher = null,
        INewDesignUploads? uploads = null)
    {
        _maker = maker;
        _log = log;
        _sync = sync;
        _picker = picker;
        _exporter = exporter;
        _launcher = launcher;
        _uploads = uploads;
    }

    // --- open ------------------------------------------------------------------

    /// <summary>Opens the page for the request and prepares its preview, or says why it can't.</summary>
    public async Task OpenAsync(NewDesignRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Clears the previous open and bumps the generation; the returned value tags everything
        // this call starts.
        var generation = Reset();

        _request = request;
        EventName = request.IsPastEvent ? request.EventName : null;

        // Printing is offered and preselected only when the request carries a print line, and the
        // label names that line.
        CanPrint = request.PrintLine != null;
        PrintThem = CanPrint;
        PrintLabel = request.PrintLine is { } name ? $"Print them · {name}" : "Print them · no printer takes them";
        IsOpen = true;
        // Keeps Make disabled until preparing is over.
        IsPreparing = true;

        try
        {
            await PrepareAsync(request, generation).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // Reported here rather than left to whoever awaits this.
            _log.LogError(ex, "New design: preparing event {EventId} threw", request.EventId);

            // Only the open that this call started gets the error line; after a reset the page
            // belongs to a newer open.
            if (generation == _generation)
            {
                Problem = "Something went wrong. Close and try again.";
            }
        }
        finally
        {
            if (generation == _generation)
            {
                IsPreparing = false;

                // A problem's reason replaces the progress line that was showing in its place.
                if (Problem != null)
                {
                    Footer = null;
                }
            }
        }
    }

    /// <summary>
    /// Syncs a past event first, lists the photos, reads the style, and makes the preview.
    /// </summary>
    private async Task PrepareAsync(NewDesignRequest request, int generation)
    {
        // Past events are synced before anything is read; live events, or a missing sync service,
        // go straight to listing photos.
        if (request.IsPastEvent && _sync != null)
        {
            Footer = "Getting the latest design…";
            // Passed CancellationToken.None, so closing the page doesn't stop the sync; the
            // generation check after it discards the result instead.
            var synced = await _sync.SyncAsync(request.EventId, CancellationToken.None).ConfigureAwait(true);

            if (generation != _generation)
            {
                return;
            }

            // Any result other than Ok stops the open; a Failed result supplies its message, and
            // other results get the can't-be-reached line.
            if (synced is not SyncResult.Ok)
            {
                Problem = "Couldn't get the latest design: "
                    + (synced is SyncResult.Failed failed ? failed.Message : "SysaVan can't be reached.");

                return;
            }
        }

        Footer = "Making the preview…";

        (List<NewDesignPhoto> photos, NewDesignStyleResult style) = await Task.Run(async () =>
        {
            // Reading removed sessions, looking up photos and reading the style run on a pool
            // thread so the UI thread stays free.
            var removed = _maker.RemovedSessions(request.EventId);
            // OfType drops lookups that didn't give a NewDesignPhoto, null included, and Where
            // drops photos in removed sessions; e.g. 5 picks with one missing and one removed
            // leave 3 photos.
            var found = request.Picks
                .Select(pick => _maker.PhotoOf(request.EventId, pick.LocalMediaKey, pick.FilePath))
                .OfType<NewDesignPhoto>()
                .Where(photo => !_maker.IsRemoved(photo, removed))
                .ToList();

            return (found, await _maker.StyleAsync(request.EventId).ConfigureAwait(false));
        }).ConfigureAwait(true);

        if (generation != _generation)
        {
            return;
        }

        // Added only after the generation check, so a stale open can't put photos into a newer
        // open's list.
        _photos.AddRange(photos);

        // The wording is "prints" only when every photo has the print role; e.g. 3 photos with one
        // other role give "New design · 3 photos", while zero photos give "0 prints" because All
        // is true on an empty list.
        Title = $"New design · {Count(photos.Count, photos.All(p => p.Role == "print"))}";
        MakeLabel = $"Make {Count(photos.Count, photos.All(p => p.Role == "print"))}";

        if (photos.Count == 0)
        {
            // Nothing to show and nothing to make.
            Problem = "None of these can get a new design.";

            return;
        }

        // Style results other than these two cases fall through, leaving no problem, no style and
        // no preview.
        switch (style)
        {
            case NewDesignStyleResult.CantUse cantUse:
                // The style's own line becomes the problem, and _style stays null, so Make stays
                // off.
                Problem = cantUse.Line;

                return;

            case NewDesignStyleResult.Ready ready:
                _style = ready.Style;

                // Upload is offered for live events only, and only when the style lets at least
                // one photo's role go to the gallery.
                ShowsUpload = !request.IsPastEvent && _uploads != null
                    && photos.Any(p => ready.Style.MayUpload(p.Role));

                // When any photo's role may not upload, the label switches to the prints wording.
                UploadLabel = photos.All(p => ready.Style.MayUpload(p.Role))
                    ? "Upload them to the gallery"
                    : "Upload the prints to the gallery";

                // Photos are tried in order until one composes; that one becomes the preview.
                foreach (var photo in photos)
                {
                    // Composed on a pool thread with no cancellation token; stale results are
                    // dropped by the check below.
                    var composed = await Task.Run(() => _maker.ComposeAsync(request.WatchFolder, photo, ready.Style)).ConfigureAwait(true);

                    if (generation != _generation)
                    {
                        return;
                    }

                    if (composed is NewDesignComposed.Made made)
                    {
                        _previewPhoto = photo;
                        // Kept so MakeAsync saves these bytes for this photo instead of composing
                        // it again.
                        _previewJpeg = made.Jpeg;

                        // Both images are decoded off the UI thread; Decode freezes them so the UI
                        // thread can show them.
                        var (before, after) = await Task.Run(() => (Decode(photo.SourcePath), Decode(made.Jpeg))).ConfigureAwait(true);

                        if (generation != _generation)
                        {
                            return;
                        }

                        Before = before;
                        After = after;
                        LooksNote = made.LookNotSaved ? "Looks weren't saved before this update, so these use the design's look." : null;

                        // Counts only picks lost as missing or removed; e.g. 6 picks and 4 photos
                        // give "2 of the photos picked can't get a new design". Photos that failed
                        // to compose stay in photos and aren't counted here.
                        var cant = request.Picks.Count - photos.Count;
                        Footer = cant > 0 ? $"{cant} of the photos picked can't get a new design" : null;

                        return;
                    }

                    // Keep going: the next one may still get a design.
                    _cantMake[photo] = ((NewDesignComposed.NotMade)composed).Why;
                }

                // Reached only after every photo failed to compose, so each one is in _cantMake
                // and the first photo's reason is shown.
                Problem = $"Couldn't make a new design: {_cantMake[photos[0]]}.";

                return;
        }
    }

    // --- make ------------------------------------------------------------------

    private bool CanMake() => !IsPreparing && !IsMaking && !IsDone && Problem == null && _style != null;

    /// <summary>
    /// Runs only while nothing is preparing, making or done, there's no problem, and a style is
    /// ready.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanMake))]
    private async Task MakeAsync()
    {
        // Read into locals, so a Reset during the run doesn't change what this run uses.
        var request = _request;
        var style = _style;

        if (request == null || style == null)
        {
            return;
        }

        // Ties this run to the current open; any Reset after this makes the run drop its report.
        var generation = _generation;

        // Disposed when the method returns, after the finally below has cleared _cancelRun.
        using var runCts = new CancellationTokenSource();

        _cancelRun = runCts.Cancel;
        IsMaking = true;

        var ct = runCts.Token;
        var made = new List<(NewDesignPhoto Photo, string Path)>();
        // Starts with the preview's compose failures, so the summary counts them too.
        var failures = new List<string>(_cantMake.Values);
        var stopped = false;

        try
        {
            // Photos that already failed during the preview aren't tried again.
            var toMake = _photos.Where(p => !_cantMake.ContainsKey(p)).ToList();

            for (var i = 0; i < toMake.Count; i++)
            {
                var photo = toMake[i];

                Footer = $"Making {i + 1} of {toMake.Count}…";

                // Compose and save run on a pool thread with the run's token, so Close can cancel
                // partway through a photo.
                var outcome = await Task.Run(async () =>
                {
                    byte[] jpeg;

                    // The previewed photo, matched by reference, reuses the bytes already composed
                    // for it.
                    if (ReferenceEquals(photo, _previewPhoto) && _previewJpeg is { } shown)
                    {
                        jpeg = shown;
                    }
                    else
                    {
                        var composed = await _maker.ComposeAsync(request.WatchFolder, photo, style, ct).ConfigureAwait(false);

                        if (composed is NewDesignComposed.NotMade notMade)
                        {
                            // A NotMade reason is returned as this photo's failure, and the loop
                            // goes on to the next photo.
                            return notMade.Why;
                        }

                        jpeg = ((NewDesignComposed.Made)composed).Jpeg;
                    }

                    try
                    {
                        // File-system failures become a per-photo reason; other exceptions escape
                        // to the outer catches and end the loop.
                        var path = await _maker.SaveAsync(request.EventId, request.WatchFolder, photo, jpeg, ct).ConfigureAwait(false);

                        made.Add((photo, path));

                        return null;
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        _log.LogWarning(ex, "New design: couldn't save {Photo}'s", photo.SourcePath);

                        return "it couldn't be saved";
                    }
                }).ConfigureAwait(true);

                // A null outcome means the photo was saved.
                if (outcome != null)
                {
                    failures.Add(outcome);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation ends the loop but keeps what was already saved in made.
            stopped = true;
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "New design: making event {EventId}'s threw", request.EventId);

            // Any other exception ends the loop and counts as one failure.
            failures.Add("something went wrong");
        }
        finally
        {
            // Cleared once the loop ends, so a Close after this point closes the page rather than
            // cancelling.
            _cancelRun = null;
        }

        // The page was closed or reopened meanwhile, so there's nobody to report to.
        if (generation != _generation)
        {
            return;
        }

        // Dropped again if it was removed while the design was being made, so neither the
        // gallery nor the export picks it up.
        var removed = await Task.Run(() => _maker.RemovedSessions(request.EventId)).ConfigureAwait(true);

        if (generation != _generation)
        {
            return;
        }

        // Filters the saved designs against the removed sessions read after the run.
        made.RemoveAll(m => _maker.IsRemoved(m.Photo, removed));

        var done = new List<string>();

        // The summary pieces are joined with " · "; e.g. 3 made, a cancel and 1 save failure give
        // "Made 3 · stopped · 1 couldn't be made: it couldn't be saved".
        done.Add($"Made {made.Count}");

        if (stopped)
        {
            done.Add("stopped");
        }

        if (failures.Count > 0)
        {
            // Only the first failure's reason is shown, after the total.
            done.Add($"{failures.Count} couldn't be made: {failures[0]}");
        }

        // Upload, print and export happen only for a run that wasn't stopped and kept at least one
        // design.
        if (made.Count > 0 && !stopped)
        {
            if (UploadThem && ShowsUpload)
            {
                done.AddRange(await UploadAsync(request, style, made, generation).ConfigureAwait(true));

                if (generation != _generation)
                {
                    return;
                }
            }

            if (PrintThem && CanPrint)
            {
                // Print is given keys built from each saved file's name, and its returned line
                // loses its trailing periods before being joined.
                var outcome = await request.Print(made.Select(m => NewDesign.Key(Path.GetFileName(m.Path))).ToList()).ConfigureAwait(true);

                done.Add(outcome.TrimEnd('.'));
            }

            if (ExportThem)
            {
                done.Add(await ExportAsync(request, made.Select(m => m.Path).ToList()).ConfigureAwait(true));
            }
        }

        // Printing and export were awaited, so the page may have been reset meanwhile.
        if (generation != _generation)
        {
            return;
        }

        Footer = string.Join(" · ", done);
        CanOpenFolder = made.Count > 0;
        IsMaking = false;
        // IsDone keeps Make disabled for the rest of this open; Reset clears it.
        IsDone = true;
    }

    /// <returns>The lines that say what happened, for whoever's still there to show them.</returns>
    private async Task<List<string>> UploadAsync(
        NewDesignRequest request,
        NewDesignStyle style,
        IReadOnlyList<(NewDesignPhoto Photo, string Path)> made,
        int generation)
    {
        if (_uploads == null)
        {
            return [];
        }

        // Only designs whose role the style lets upload are sent; the others count neither as
        // added nor as failed.
        var toAdd = made.Where(m => style.MayUpload(m.Photo.Role)).ToList();

        var (ok, not) = await Task.Run(async () =>
        {
            var ok = 0;
            var not = 0;

            foreach (var (photo, path) in toAdd)
            {
                // Checked before each file, so a reset stops the loop between files; an upload
                // already under way still finishes because it gets no token.
                if (Volatile.Read(in _generation) != generation)
                {
                    break;
                }

                try
                {
                    // A false result and an exception both count as not added.
                    if (await _uploads.AddAsync(request.EventId, request.WatchFolder, path, photo.Role, photo.AiStyle, CancellationToken.None).ConfigureAwait(false))
                    {
                        ok++;
                    }
                    else
                    {
                        not++;
                    }
                }
                catch (Exception ex)
                {
                    _log.LogWarning(ex, "New design: adding {Path} to the gallery threw", path);
                    not++;
                }
            }

            return (ok, not);
        }).ConfigureAwait(true);

        // This line is included even when none were added, e.g. "Added 2 to the gallery · 1
        // couldn't be added".
        var done = new List<string> { $"Added {ok} to the gallery" };

        if (not > 0)
        {
            done.Add($"{not} couldn't be added");
        }

        return done;
    }

    private async Task<string> ExportAsync(NewDesignRequest request, IReadOnlyList<string> paths)
    {
        // Without a picker or exporter, or when the picker returns no folder, the summary says
        // "Not exported".
        if (_picker == null || _exporter == null)
        {
            return "Not exported";
        }

        var folder = _picker.PickFolder(initialDirectory: null, title: "Select where to export the new designs");

        if (string.IsNullOrEmpty(folder))
        {
            return "Not exported";
        }

        // A reason from WhyNot rules out the chosen folder for this watch folder and is shown with
        // its trailing periods trimmed.
        if (EventExporter.WhyNot(folder, request.WatchFolder) is { } why)
        {
            return $"Not exported: {why.TrimEnd('.')}";
        }

        var destination = EventExporter.DestinationFor(folder, request.WatchFolder);

        try
        {
            // Copied on a pool thread with no cancellation, with each path tagged as a new design.
            var exported = await Task.Run(() => _exporter.CopyAsync(
                [.. paths.Select(p => new ExportFile(p, ExportKind.NewDesigns))],
                destination, null, CancellationToken.None)).ConfigureAwait(true);

            return ExportPhotosViewModel.ResultLine(exported, destination);
        }
        catch (Exception ex)
        {
            // Any exception from the copy becomes "Couldn't export" in the summary instead of
            // failing the run.
            _log.LogWarning(ex, "New design: export to {Destination} threw", destination);

            return "Couldn't export";
        }
    }

    // --- hand-offs -------------------------------------------------------------

    [RelayCommand]
    private void OpenFolder()
    {
        var request = _request;

        if (request == null)
        {
            return;
        }

        try
        {
            // Opens the new-designs folder derived from the request's watch folder; nothing
            // happens without a launcher.
            _launcher?.OpenFolder(NewDesign.FolderOf(request.WatchFolder));
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "New design: Open folder threw");
        }
    }

    /// <summary>A run still being made is cancelled rather than the answer being thrown away.</summary>
    [RelayCommand]
    private void Close()
    {
        // While the making loop runs, Close only cancels, and the page stays open to show the
        // run's summary.
        if (_cancelRun is { } cancel)
        {
            // The run says what it did make once it's stopped.
            cancel();

            return;
        }

        Reset();
        IsOpen = false;
    }

    /// <summary>
    /// Cancels and resets at once. Reset clears IsMaking, because the cancelled run sees a
    /// changed generation and returns before it would clear IsMaking itself.
    /// </summary>
    internal void Dismiss()
    {
        _cancelRun?.Invoke();
        Reset();
        IsOpen = false;
    }

    // --- helpers ---------------------------------------------------------------

    private int Reset()
    {
        // Clears per-open state; the print fields, EventName and IsPreparing are left for
        // OpenAsync to set.
        _photos.Clear();
        _cantMake.Clear();
        _request = null;
        _style = null;
        _previewPhoto = null;
        _previewJpeg = null;

        Before = null;
        After = null;
        LooksNote = null;
        Problem = null;
        Footer = null;

        Title = "New design";
        MakeLabel = "Make";
        ExportThem = false;
        UploadThem = false;
        ShowsUpload = false;
        IsDone = false;
        IsMaking = false;
        CanOpenFolder = false;

        // Interlocked so that UploadAsync's volatile read on a pool thread sees the new value; the
        // new generation is returned.
        return Interlocked.Increment(ref _generation);
    }

    /// <summary>
    /// e.g. Count(1, true) gives "1 print" and Count(2, false) gives "2 photos".
    /// </summary>
    private static string Count(int count, bool allPrints) => allPrints
        ? $"{count} print{(count == 1 ? string.Empty : "s")}"
        : $"{count} photo{(count == 1 ? string.Empty : "s")}";

    /// <summary>
    /// Decoded down to <see cref="PreviewDecodeHeight"/> rather than at the camera's full size.
    /// </summary>
    private ImageSource? Decode(string path)
    {
        try
        {
            // A missing or unreadable source file gives a null Before image instead of failing the
            // preview.
            using var stream = File.OpenRead(path);

            return Decode(stream);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            _log.LogWarning(ex, "New design: couldn't show {Path}", path);

            return null;
        }
    }

    private ImageSource? Decode(byte[] jpeg)
    {
        try
        {
            using var stream = new MemoryStream(jpeg);

            return Decode(stream);
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException)
        {
            _log.LogWarning(ex, "New design: couldn't show the preview");

            return null;
        }
    }

    private static BitmapImage Decode(Stream stream)
    {
        var image = new BitmapImage();

        image.BeginInit();
        // OnLoad reads the whole stream during EndInit, so callers can dispose the stream as soon
        // as this returns.
        image.CacheOption = BitmapCacheOption.OnLoad;
        // Only the height is set, so the width scales to keep the aspect ratio.
        image.DecodePixelHeight = PreviewDecodeHeight;
        image.StreamSource = stream;
        image.EndInit();
        // Frozen so that an image decoded on a pool thread can be used on the UI thread.
        image.Freeze();

        return image;
    }
}
