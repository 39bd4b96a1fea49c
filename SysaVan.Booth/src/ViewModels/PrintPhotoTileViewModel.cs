using System.Collections.ObjectModel;
using System.Drawing;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using PhoneNumbers;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services.Print;
using SysaVan.Booth.Services.Sync;

namespace SysaVan.Booth.ViewModels;

/// <summary>One row of printable tiles.</summary>
public sealed record PrintPhotoRowViewModel(IReadOnlyList<PrintPhotoTileViewModel> Tiles)
{
    public override string ToString() => $"{Tiles.Count} photos";
}

/// <summary>Lightweight, UI-only labelled value for the photos filter chips. Lets the WPF
///   control template bind <c>Label</c> directly without adding converter plumbing for the
///   <see cref="PhotosFilter"/> enum.</summary>
public sealed record PhotosFilterChip(PhotosFilter Filter, string Label, bool IsSelected);

/// <summary>A printer choice offered on the photos screen: a display label and the print
///   configuration ids it stands for.</summary>
public sealed record PhotosPrinterChoice(string Label, string ConfigIds)
{
    public override string ToString() => Label;
}

/// <summary>A past event whose photos can be browsed and printed.</summary>
public sealed record PastEventPhotos(string EventId, string Name, string WatchFolder, string PrintConfigIds);

/// <summary>One printable photo (or transform). Carries its own <see cref="IsSelected"/>
///   checkbox; selecting a tile notifies the owning <see cref="PrintPhotosViewModel"/>.</summary>
public sealed partial class PrintPhotoTileViewModel : ObservableObject
{
    private readonly PrintPhotosViewModel _owner;

    /// <summary>
    /// Tiles are built only inside this assembly, so every tile has an owner whose selection and
    /// thumbnail lookups it relies on.
    /// </summary>
    internal PrintPhotoTileViewModel(
        PrintPhotosViewModel owner,
        string localMediaKey,
        string fileName,
        bool isTransform,
        string timeDisplay,
        PhotosFilter kind = PhotosFilter.Photos,
        string? filePath = null)
    {
        _owner = owner;
        LocalMediaKey = localMediaKey;
        FileName = fileName;
        IsTransform = isTransform;
        TimeDisplay = timeDisplay;
        Kind = kind;
        FilePath = filePath;
    }

    /// <summary>Local path of the photo file, if known.</summary>
    public string? FilePath { get; }

    /// <summary>Filter bucket the tile belongs to.</summary>
    public PhotosFilter Kind { get; }

    public string LocalMediaKey { get; }

    public string FileName { get; }

    public override string ToString() => FileName;

    /// <summary>True for a filtered / border transform.</summary>
    public bool IsTransform { get; }

    /// <summary>Local-time capture clock, e.g. "11:31 AM". Empty if unknown.</summary>
    public string TimeDisplay { get; }

    /// <summary>Whether this tile has been printed at least once for the current event.</summary>
    public bool HasPrinted => PrintedCount > 0;

    /// <summary>
    /// With PrintedCount 3 this reads "Printed ×3". The attributes on _printedCount raise the
    /// change, so this and HasPrinted never go stale.
    /// </summary>
    public string PrintedDisplay => $"Printed ×{PrintedCount}";

    /// <summary>An un-printable tile explains why; printable tiles just show the file name.</summary>
    public string Tooltip =>
        CanPrint ? FileName : FileName + " · No printer for this size";

    /// <summary>Bitmap thumbnail, supplied by the owning viewmodel.</summary>
    public ImageSource? Thumbnail => _owner.ThumbnailFor(this);

    /// <summary>
    /// Thumbnail is read from the owner each time and is not stored, so the owner calls this once a
    /// bitmap is ready to make bindings read it again.
    /// </summary>
    internal void NotifyThumbnailLoaded() => OnPropertyChanged(nameof(Thumbnail));

    /// <summary>False when this tile's size group has no printers assigned.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Tooltip))] private bool _canPrint;

    [ObservableProperty]
    private bool _isSelected;

    /// <summary>How many times this photo has been printed for the current event.
    ///   Drives the badge on the tile.</summary>
    [ObservableProperty,
     NotifyPropertyChangedFor(nameof(HasPrinted)),
     NotifyPropertyChangedFor(nameof(PrintedDisplay))]
    private int _printedCount;

    /// <summary>
    /// This runs on every flip, so a bulk select or clear calls the owner once per tile.
    /// </summary>
    partial void OnIsSelectedChanged(bool value) => _owner.OnTileSelectionChanged();
}

public sealed partial class PrintPrinterRowViewModel : ObservableObject
{
    public PrintPrinterRowViewModel(string windowsPrinterName)
    {
        WindowsPrinterName = windowsPrinterName;
    }

    public string WindowsPrinterName { get; }

    public ObservableCollection<PrintJobRowViewModel> Jobs { get; } = [];

    [ObservableProperty] private string _name = string.Empty;

    /// <summary>
    /// IsProblem is not notified here because it depends only on IsOffline and AttentionReason.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StateLine))]
    [NotifyPropertyChangedFor(nameof(IsPrinting))]
    [NotifyPropertyChangedFor(nameof(ChipLabel))]
    private PrintJobRowViewModel? _nowPrinting;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StateLine))]
    [NotifyPropertyChangedFor(nameof(ChipLabel))]
    [NotifyPropertyChangedFor(nameof(IsProblem))]
    private bool _isOffline;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StateLine))]
    [NotifyPropertyChangedFor(nameof(ChipLabel))]
    [NotifyPropertyChangedFor(nameof(IsProblem))]
    private string? _attentionReason;

    [ObservableProperty] private string _detailLine = string.Empty;

    [ObservableProperty] private ImageSource? _picture;

    /// <summary>Compact status pill (the designer's printer-header chip).</summary>
    public const string PrintingChip = "Printing";
    public const string ReadyChip = "Ready";
    public const string OfflineChip = "Offline";

    /// <summary>
    /// A problem outranks an active job here, unlike StateLine. DNP printers always show the
    /// Offline chip when there is a problem, whatever the reason. Other printers show their
    /// attention reason, falling back to Offline when the reason is empty.
    /// </summary>
    public string ChipLabel =>
        !IsProblem ? (NowPrinting is null ? ReadyChip : PrintingChip)
        : string.IsNullOrEmpty(AttentionReason)
            || SysaVan.Booth.Services.Print.DnpPrinterCatalog.IsDnp(WindowsPrinterName) ? OfflineChip
        : AttentionReason!;

    /// <summary>A queue issue: offline or a stuck-state reason.</summary>
    public bool IsProblem => IsOffline || !string.IsNullOrEmpty(AttentionReason);

    /// <summary>True while a job is printing.</summary>
    public bool IsPrinting => NowPrinting is not null;

    public override string ToString() => WindowsPrinterName;

    public string StateLine
    {
        get
        {
            // The order sets precedence: an active job wins over an attention reason, which wins
            // over offline. So a printer that is offline but still printing reads "Printing…" here
            // while its chip shows a problem.
            if (NowPrinting is not null) return "Printing…";
            if (!string.IsNullOrEmpty(AttentionReason)) return AttentionReason!;
            if (IsOffline) return OfflineChip;
            return "Idle";
        }
    }
}
