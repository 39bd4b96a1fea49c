using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SysaVan.Booth.Services;
using SysaVan.Booth.Services.Export;

namespace SysaVan.Booth.ViewModels;

/// <summary>
/// The "Copy to folders" card on the welcome screen.
/// <para>
/// It draws the **list** ([Rows]), lets them **add** a folder, **change** one of those, or **stop**
/// one. A Change prefills the form with the kinds that copy already has, and each row's status comes
/// from the same [FolderCopyStatuses].
/// </para>
/// </summary>
public sealed partial class FolderCopiesViewModel : ObservableObject, IDisposable
{
    private readonly IFolderCopies _copies;
    private readonly IFolderCopyStatuses? _statuses;
    private readonly EventExportSource _source;
    private readonly IFolderPicker _picker;
    private readonly ILogger<FolderCopiesViewModel> _log;
    private readonly Func<Action, Task> _uiInvoke;
    private string? _eventId;
    private string? _watchFolder;

    /// <summary>The copy the open form is changing, if it opened from one of the rows.</summary>
    private string? _replacing;
    private bool _photosSoFarKnown;
    /// <summary>Counts the scans started, so only the latest one's result is kept.</summary>
    private int _photosSoFarScan;
    private readonly EventHandler _onStatusesChanged;

    public FolderCopiesViewModel(
        IFolderCopies copies,
        EventExportSource source,
        IFolderPicker picker,
        ILogger<FolderCopiesViewModel> log,
        IFolderCopyStatuses? statuses = null)
        : this(
            copies,
            source,
            picker,
            log,
            statuses,
            action =>
            {
                // Falls back to the current thread's dispatcher when there is no WPF Application,
                // such as outside the running app.
                var dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
                return dispatcher.InvokeAsync(action).Task;
            })
    {
    }

    internal FolderCopiesViewModel(
        IFolderCopies copies,
        EventExportSource source,
        IFolderPicker picker,
        ILogger<FolderCopiesViewModel> log,
        IFolderCopyStatuses? statuses,
        Func<Action, Task> uiInvoke)
    {
        _copies = copies;
        _source = source;
        _picker = picker;
        _log = log;
        _statuses = statuses;
        _uiInvoke = uiInvoke;
        foreach (var kind in ExportKinds.Copyable)
        {
            var option = new CopyKindOption(kind) { IsChecked = _defaultKinds.Contains(kind) };
            // Every tick recounts the photos taken so far, so the question follows the kinds chosen.
            option.PropertyChanged += (_, _) => OnKindsChanged();
            AddKinds.Add(option);
        }
        if (_statuses is not null)
        {
            // Changed may be raised off the UI thread, and RefreshRows rewrites a bound
            // collection, so it's routed through the dispatcher.
            _onStatusesChanged = (_, _) => _uiInvoke(RefreshRows);
            _statuses.Changed += _onStatusesChanged;
        }
    }

    public void Dispose()
    {
        // The handler is only assigned when statuses were given, so both checks are needed before
        // unsubscribing.
        if (_statuses is not null && _onStatusesChanged is not null)
            _statuses.Changed -= _onStatusesChanged;
    }

    /// <summary>
    /// The event's copies, one row per folder.
    /// </summary>
    public ObservableCollection<FolderCopyRowViewModel> Rows { get; } = new();
    public ObservableCollection<CopyKindOption> AddKinds { get; } = new();

    /// <summary>
    /// Every photo the live event has taken, kept here not to re-plan but to count — see
    /// <see cref="PhotosSoFarCount"/>.
    /// </summary>
    private IReadOnlyList<ExportFile> _photosSoFar = Array.Empty<ExportFile>();

    private static readonly ExportKind[] _defaultKinds = [ExportKind.Prints, ExportKind.Photos];
    [ObservableProperty] private bool _isOpen;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsCopyOn)), NotifyPropertyChangedFor(nameof(ShowsAddLink))]
    private bool _isAdding;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(AddCommand))]
    private string? _addFolder;
    [ObservableProperty] private string? _addError;

    /// <summary>
    /// How many of the photos the event has taken so far are the kind[s] the folder is being copied.
    /// Zero means the question has nothing to ask.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AsksAboutPhotosSoFar)), NotifyPropertyChangedFor(nameof(PhotosSoFarQuestion)), NotifyCanExecuteChangedFor(nameof(AddCommand))]
    private int _photosSoFarCount;

    /// <summary>
    /// The owner's answer — <see langword="true"/> when they've ticked "photos taken so far",
    /// <see langword="false"/> for only new photos, <see langword="null"/> until they've answered.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CopiesPhotosSoFar)), NotifyPropertyChangedFor(nameof(OnlyNewPhotos)), NotifyCanExecuteChangedFor(nameof(AddCommand))]
    private bool? _copyPhotosSoFar;

    /// <summary>
    /// Each setter acts only on true, so a radio button being unticked as its partner ticks never
    /// resets the answer to null.
    /// </summary>
    public bool CopiesPhotosSoFar { get => CopyPhotosSoFar == true; set { if (value) CopyPhotosSoFar = true; } }
    public bool OnlyNewPhotos { get => CopyPhotosSoFar == false; set { if (value) CopyPhotosSoFar = false; } }
    public bool AsksAboutPhotosSoFar => PhotosSoFarCount > 0;

    /// <summary>
    /// Whether <see cref="PhotosSoFarCount"/> is an answer or a guess — it's a zero that's waiting on
    /// the scan rather than a question with nothing to ask.
    /// </summary>
    internal bool IsPhotosSoFarKnown => _photosSoFarKnown;
    /// <summary>
    /// For example, a count of 1 reads "The 1 photo already taken".
    /// </summary>
    public string PhotosSoFarQuestion =>
        $"The {PhotosSoFarCount} {(PhotosSoFarCount == 1 ? "photo" : "photos")} already taken";

    /// <summary>Whether this event has **any** copies at all — decides which of the card's two bodies shows.</summary>
    public bool HasCopies => Rows.Count > 0;

    /// <summary>
    /// Whether the card is showing its "+ Add another" link — it isn't while the form is open, nor
    /// when there are no copies yet.
    /// </summary>
    public bool ShowsAddLink => HasCopies && !IsAdding;

    /// <summary>
    /// The card's switch — on as soon as there's anything to show: a copy, or the form to fill.
    /// Switching it on opens the form; switching it off stops **all** of the event's copies.
    /// </summary>
    public bool IsCopyOn
    {
        get => HasCopies || IsAdding;
        set
        {
            // Setting the switch to its current state does nothing, so a re-bind can't reopen the
            // form or stop every copy.
            if (value == IsCopyOn) return;
            if (value) StartAdding(replacing: null);
            else StopAll();
        }
    }

    /// <summary>
    /// Loads an event's copies and shows the card.
    /// </summary>
    public void Open(string eventId, string watchFolder)
    {
        Load(eventId, watchFolder);
        IsOpen = true;
    }

    /// <summary>
    /// Loads an event's copies — without the rest of <see cref="Open"/>, which also sets the card showing.
    /// </summary>
    public void Load(string eventId, string watchFolder)
    {
        ArgumentException.ThrowIfNullOrEmpty(eventId);
        ArgumentException.ThrowIfNullOrEmpty(watchFolder);
        _eventId = eventId;
        _watchFolder = watchFolder;
        // Loading an event closes any open form, so no form carries over between events.
        IsAdding = false;
        RefreshRows();
    }

    /// <summary>Hides the card, for the next event to reuse — without touching what's copied.</summary>
    [RelayCommand]
    private void Close()
    {
        IsAdding = false;
        IsOpen = false;
    }

    [RelayCommand]
    private void AddAnother() => StartAdding(replacing: null);

    [RelayCommand]
    private void Change(FolderCopyRowViewModel row) => StartAdding(replacing: row);

    [RelayCommand]
    private void Stop(FolderCopyRowViewModel row)
    {
        // Does nothing before Load has set an event.
        if (_eventId is null) return;
        _copies.StopCopy(_eventId, row.Copy.Id);
        RefreshRows();
    }

    [RelayCommand]
    private void ChooseFolder()
    {
        if (_watchFolder is null || _eventId is null) return;
        var picked = _picker.PickFolder(AddFolder, "Select a folder to copy the photos to");
        // A cancelled picker returns nothing, which leaves the folder and any error as they were.
        if (string.IsNullOrEmpty(picked)) return;
        // Against the event's **other** folders (when changing one, that copy's own folder doesn't count
        // against it — it's about to go) and the folder being copied **from**.
        var others = _copies.CopiesOf(_eventId).Where(c => c.Id != _replacing);
        // An invalid pick keeps the previous folder and shows why. A valid one clears the error.
        AddError = FolderCopier.WhyNot(picked, _watchFolder, others);
        if (AddError is null) AddFolder = picked;
    }

    /// <summary>The form's "Cancel" — back to just the link.</summary>
    [RelayCommand]
    private void CancelAdd()
    {
        IsAdding = false;
        // Cleared so the next Add AddAnother opens doesn't stop the copy a cancelled Change began
        // from.
        _replacing = null;
    }

    /// <summary>
    /// The form's Add — a copy that doesn't exist yet, or one being **changed** (the copy it began
    /// from is stopped once the new one is added).
    /// <para>
    /// The event's photos are read <b>off the UI thread</b>, so the card doesn't freeze while it runs.
    /// </para>
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAdd))]
    private async Task AddAsync()
    {
        if (_eventId is null || _watchFolder is null || AddFolder is null) return;
        // Snapshot the form before the await, because the owner can change folder, kinds or answer
        // while the plan runs, and the copy must match what was on screen when Add was pressed.
        var eventId = _eventId;
        var watchFolder = _watchFolder;
        var folder = AddFolder;
        var kinds = TickedKinds().ToArray();
        var replacing = _replacing;
        // The answer only counts while the question is shown. With a count of zero, a leftover
        // "only new" answer is ignored and nothing is seeded from the scan.
        var onlyNew = AsksAboutPhotosSoFar && CopyPhotosSoFar == false;
        try
        {
            var captured = new List<string>();
            if (onlyNew)
            {
                // Only the ticked kinds are planned here, and their ledger keys are passed on, so
                // the new copy treats those photos as already done.
                captured = await Task.Run(() => FolderCopier.LedgerKeysOf(_source.Plan(eventId, watchFolder, new HashSet<ExportKind>(kinds)), kinds).ToList());
            }
            // If the folder hasn't changed, the new copy inherits the old one's ledger — otherwise a
            // change of kinds would copy again what's already in it. A different folder starts without it.
            var old = replacing is null ? null : _copies.CopiesOf(eventId).FirstOrDefault(c => c.Id == replacing);
            if (old is not null && FolderCopier.IsSameFolder(old.Folder, folder))
            {
                captured.AddRange(_copies.LedgerOf(eventId, old).All());
            }
            // The ledger argument has three cases. Null means nothing is recorded as already
            // copied, so existing photos get copied too. An empty list still counts when the owner
            // chose only new photos and none matched yet. A non-empty list holds the keys to skip.
            _copies.Add(eventId, folder, kinds, captured.Count > 0 || onlyNew ? captured : null);
            // The old copy is stopped only after the new one is added, so if Add throws, the copy
            // being changed is still in place.
            if (replacing is not null) _copies.StopCopy(eventId, replacing);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Copy to folders: couldn't add {Folder} for {EventId}", folder, eventId);
            AddError = "Couldn't add that folder.";
            return;
        }
        _replacing = null;
        IsAdding = false;
        RefreshRows();
    }

    private void StartAdding(FolderCopyRowViewModel? replacing)
    {
        // Remembered by id, so ChooseFolder leaves this copy's folder out of the clash check and
        // AddAsync stops it afterwards.
        _replacing = replacing?.Copy.Id;
        AddFolder = null;
        AddError = null;
        CopyPhotosSoFar = null;
        foreach (var option in AddKinds)
            option.IsChecked = replacing is null
                ? _defaultKinds.Contains(option.Kind)
                : replacing.Copy.Kinds.Contains(option.Kind);
        IsAdding = true;
        // Cleared so IsPhotosSoFarKnown reads false until this form's scan finishes.
        _photosSoFarKnown = false;
        // What the form asks now.
        AddCommand.NotifyCanExecuteChanged();
        // Not awaited. Its failures are caught and logged inside. The count arrives later and
        // updates the form, which starts from the previous list's count meanwhile.
        LoadPhotosSoFarAsync();
    }

private void StopAll()
    {
        if (_eventId is not null)
            foreach (var copy in _copies.CopiesOf(_eventId)) _copies.StopCopy(_eventId, copy.Id);
        IsAdding = false;
        _replacing = null;
        RefreshRows();
    }

    private async Task LoadPhotosSoFarAsync()
    {
        if (_eventId is null || _watchFolder is null) return;
        // Off the UI thread — planning reads all of the event's photos.
        var eventId = _eventId;
        var watchFolder = _watchFolder;
        var scan = ++_photosSoFarScan;
        try
        {
            // Plans every kind, not just the ticked ones, so ticking and unticking kinds only
            // recounts this list through OnKindsChanged and never rescans the event.
            var photos = await Task.Run(() => _source.Plan(eventId, watchFolder, new HashSet<ExportKind>(ExportKinds.All)));
            if (scan != _photosSoFarScan) return;
            _photosSoFar = photos;
            _photosSoFarKnown = true;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Copy to folders: couldn't read event {EventId}'s photos so far", eventId);
            if (scan != _photosSoFarScan) return;
            _photosSoFar = Array.Empty<ExportFile>();
            // On failure the list is emptied, so the count drops to zero and the question goes
            // away rather than blocking Add.
            AddError = "Couldn't read this event's photos.";
        }
        OnKindsChanged();
    }

    private IEnumerable<ExportKind> TickedKinds() =>
        AddKinds.Where(k => k.IsChecked).Select(k => k.Kind);

    private void OnKindsChanged()
    {
        var ticked = new HashSet<ExportKind>();
        foreach (var k in TickedKinds()) ticked.Add(k);
        // For example, with 10 photos of which 4 are prints, ticking only Prints gives 4, and
        // unticking everything gives 0.
        PhotosSoFarCount = _photosSoFar.Count(f => f.IsIn(ticked));
        AddCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Rebuilds the list from the copies and their statuses.
    /// </summary>
    private void RefreshRows()
    {
        // Rebuilt from scratch each time. A copy with no matching status for this event gets a row
        // with a null status.
        Rows.Clear();
        if (_eventId is not null)
        {
            var statuses = _statuses?.Current ?? Array.Empty<FolderCopyStatus>();
            foreach (var copy in _copies.CopiesOf(_eventId))
                Rows.Add(new FolderCopyRowViewModel(
                    copy,
                    statuses.FirstOrDefault(s => s.EventId == _eventId && s.Copy.Id == copy.Id)));
        }
        // These are computed from Rows, so they're raised by hand after every rebuild.
        OnPropertyChanged(nameof(HasCopies));
        OnPropertyChanged(nameof(IsCopyOn));
        OnPropertyChanged(nameof(ShowsAddLink));
    }

    /// <summary>
    /// Whether the form's "Add" can run — an event, a folder, and an answer to the photos-so-far
    /// question when there is one to ask.
    /// </summary>
    private bool CanAdd() => _eventId is not null && _watchFolder is not null && AddFolder is not null &&
        (!AsksAboutPhotosSoFar || CopyPhotosSoFar is not null);
}
