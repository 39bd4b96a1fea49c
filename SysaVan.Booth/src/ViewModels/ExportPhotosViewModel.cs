using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Services;
using SysaVan.Booth.Services.Export;

namespace SysaVan.Booth.ViewModels;

/// The "Export Photos" flyout: copies an event's photos, by kind, into a folder the photographer
/// picks — a memory stick, an external drive, a network share.
/// <para>
/// Every open starts over: the pick is forgotten and the event's kinds are read afresh.
/// </para>
public sealed partial class ExportPhotosViewModel : ObservableObject
{
    private readonly EventExportSource _source;
    private readonly EventExporter _exporter;
    private readonly IFolderPicker _picker;
    private readonly IFolderLauncher? _launcher;
    private readonly ILogger<ExportPhotosViewModel> _log;

    /// Set while a run is in flight; closing the flyout cancels it.
    private Action? _cancelRun;

    /// Which event this box is of, captured when it opens.
    private string? _eventId;

    /// The watch folder the event's files are read from.
    private string? _watchFolder;

    [ObservableProperty]
    private bool _isOpen;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DestinationPreview))]
    [NotifyPropertyChangedFor(nameof(HasPicked))]
    [NotifyCanExecuteChangedFor(nameof(ExportCommand))]
    private string? _picked;

    [ObservableProperty] private string? _pickError;

    /// The kinds of photo this event has, and how many of each. Each kind ticks its own box.
    public ObservableCollection<ExportKindOption> Kinds { get; } = new();

    /// The event's title, for the heading.
    [ObservableProperty] private string _eventName = string.Empty;

    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(ExportCommand))] private bool _isLoading;
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(ExportCommand))] [NotifyCanExecuteChangedFor(nameof(ChooseCommand))] private bool _isExporting;

    [ObservableProperty] private string? _footer;
    [ObservableProperty] private bool _canOpenResult;

    public ExportPhotosViewModel(
        EventExportSource source,
        EventExporter exporter,
        IFolderPicker picker,
        ILogger<ExportPhotosViewModel> log,
        IFolderLauncher? launcher = null)
    {
        _source = source;
        _exporter = exporter;
        _picker = picker;
        _launcher = launcher;
        _log = log;
    }

    public bool HasPicked => Picked is not null;

    /// Where the exported copy will land, followed by the folder names of the ticked kinds.
    public string? DestinationPreview => Picked is not null && _watchFolder is not null
        ? EventExporter.DestinationFor(Picked, _watchFolder) + "\\" + string.Join(" · ", Ticked().Select(ExportKinds.FolderName))
        : null;

    /// The flyout's one entry point. Reads what is in the event off the UI thread.
    public async Task OpenAsync(string eventId, string watchFolder, string? eventName)
    {
        ArgumentException.ThrowIfNullOrEmpty(eventId);
        ArgumentException.ThrowIfNullOrEmpty(watchFolder);

        _eventId = eventId;
        _watchFolder = watchFolder;
        EventName = eventName;
        // Clearing the pick on every open keeps a folder chosen for one event from carrying over
        // to the next.
        Picked = null;
        PickError = null;
        CanOpenResult = false;
        Footer = null;
        Kinds.Clear();
        IsOpen = true;

        IsLoading = true;
        try
        {
            // Reads every kind so each one's count is known before the operator ticks any.
            var all = new HashSet<ExportKind>(ExportKinds.All);
            var plan = await Task.Run(() => _source.Plan(eventId, watchFolder, all)).ConfigureAwait(true);

            // Only kinds with at least one file get a box, ordered by the enum's numeric value.
            foreach (var g in plan.GroupBy(f => f.Kind).OrderBy(g => (int)g.Key))
            {
                var option = new ExportKindOption(g.Key, g.Count());
                // Any property change on an option, not only the tick, refreshes the preview, the
                // export command and the footer.
                option.PropertyChanged += (_, _) => OnTickChanged();
                Kinds.Add(option);
            }
            UpdateFooter();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Export: couldn't read event {EventId}'s files", eventId);
            Footer = "Couldn't read this event's photos.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanChoose))]
    private void Choose()
    {
        var folder = _picker.PickFolder(Picked, title: "Select where to export the photos");
        // A cancelled picker returns null or empty and leaves the previous pick and error as they
        // were.
        if (string.IsNullOrEmpty(folder) || _watchFolder is null) return;

        // A rejected folder sets the error and keeps the earlier pick.
        PickError = EventExporter.WhyNot(folder, _watchFolder);
        if (PickError is null) Picked = folder;
    }

    private bool CanChoose() => !IsExporting;

    [RelayCommand(CanExecute = nameof(CanExport))]
    private async Task ExportAsync()
    {
        if (_eventId is null || _watchFolder is null || Picked is null) return;
        var destination = EventExporter.DestinationFor(Picked, _watchFolder);
        var kinds = new HashSet<ExportKind>(Ticked());

        using var run = new CancellationTokenSource();
        // Close() invokes this to stop the run; it is cleared in finally so a later Close hides
        // the flyout instead.
        _cancelRun = run.Cancel;

        IsExporting = true;
        CanOpenResult = false;
        // The copy reports progress from a thread of its own and can come in late; once the run
        // has finished, a late report must not overwrite the result in the footer.
        var eventId = _eventId;
        // Copied to locals so the background lambda reads this run's values even if OpenAsync
        // reassigns the fields mid-run.
        var watchFolder = _watchFolder;
        var finished = false;
        var footerGate = new object();
        var progress = new Progress<ExportProgress>(p =>
        {
            // Progress<T> posts to the context captured at construction (the UI thread here), so
            // the callback can run after the awaited copy returns. The lock and flag keep such a
            // report from replacing the result line.
            lock (footerGate) { if (!finished) Footer = $"Copying {p.Done} of {p.Total}…"; }
        });

        try
        {
            var result = await Task.Run(async () =>
            {
                var files = new List<ExportFile>();
                // The plan is read again at export time rather than reusing the counts from
                // opening, so files saved since then are included.
                files.AddRange(_source.Plan(eventId, watchFolder, kinds).Where(f => kinds.Contains(f.Kind)));
                return await _exporter
                    .CopyAsync(files, destination, progress, run.Token)
                    .ConfigureAwait(false);
            }, run.Token);

            lock (footerGate)
            {
                // Set under the same lock the progress callback takes, so no report that runs
                // after this point can overwrite the result.
                finished = true;
                Footer = ResultLine(result, destination);
            }
            // When the destination could not be reached there is nothing to open.
            CanOpenResult = !result.DestinationGone;
        }
        catch (OperationCanceledException)
        {
            lock (footerGate) { finished = true; Footer = "Export stopped."; }
            // Whatever was copied before stopping is in the folder.
            CanOpenResult = Directory.Exists(destination);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Export of event {EventId} to {Destination} threw", eventId, destination);
            lock (footerGate) { finished = true; Footer = "Couldn't export."; }
        }
        finally
        {
            IsExporting = false;
            _cancelRun = null;
        }
    }

    /// <summary>
    /// Needs at least one ticked kind; OnTickChanged re-queries this whenever a box changes.
    /// </summary>
    private bool CanExport() => !IsExporting && !IsLoading && Picked is not null && Kinds.Any(k => k.IsChecked);

    /// What the footer says once the copy is done.
    internal static string ResultLine(ExportResult result, string destination)
    {
        if (result.DestinationGone) return $"Can't reach {destination}";

        // For example, 1 gives "Exported 1 file" and 3 with 2 failures gives "Exported 3 files · 2
        // couldn't be copied".
        var line = string.Create(CultureInfo.CurrentCulture, $"Exported {result.There} {(result.There == 1 ? "file" : "files")}");
        if (result.StillBeingSaved > 0)
            line += string.Create(CultureInfo.CurrentCulture, $" · {result.StillBeingSaved} still being saved");
        if (result.Failed > 0)
            line += string.Create(CultureInfo.CurrentCulture, $" · {result.Failed} couldn't be copied");
        return line;
    }

    [RelayCommand]
    private void OpenResult()
    {
        if (Picked is null || _watchFolder is null) return;
        // Without a launcher this does nothing.
        try { _launcher?.OpenFolder(EventExporter.DestinationFor(Picked, _watchFolder)); }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Export: Open folder threw");
        }
    }

    [RelayCommand]
    private void Close()
    {
        // While a copy runs, closing stops the copy instead of the flyout.
        if (_cancelRun is { } cancel) { cancel(); return; }
        IsOpen = false;
    }

    private IEnumerable<ExportKind> Ticked() => Kinds.Where(k => k.IsChecked).Select(k => k.Kind);

    private void OnTickChanged()
    {
        OnPropertyChanged(nameof(DestinationPreview));
        ExportCommand.NotifyCanExecuteChanged();
        // During a run the footer shows progress, so tick changes leave it alone.
        if (!IsExporting) UpdateFooter();
    }

    /// Only the TICKED kinds count, which is what it is going to copy.
    private void UpdateFooter()
    {
        var ticked = Kinds.Where(k => k.IsChecked).Sum(k => k.Count);
        // "No photos" appears only when the event has no kinds at all; with kinds present but none
        // ticked it shows "0 files".
        Footer = ticked == 0 && Kinds.Count == 0
            ? "No photos in this event yet."
            : ticked + (ticked == 1 ? " file" : " files");
    }
}
