using CommunityToolkit.Mvvm.ComponentModel;

namespace SysaVan.Booth.ViewModels;

/// <summary>A printer card's size row (4×6 photos or 2×6 strips) with its on/off switch.</summary>
public sealed partial class PrinterSizeRowViewModel : ObservableObject
{
    public PrinterSizeRowViewModel(PrinterCardViewModel card, PrinterConfigItemViewModel? config, bool isStrip)
    {
        Card = card;
        Config = config;
        IsStrip = isStrip;
        IsEnabled = config?.Enabled ?? false;
    }

    public PrinterCardViewModel Card { get; }

    /// <summary>Null until the row is first switched on, which creates the config.</summary>
    public PrinterConfigItemViewModel? Config { get; }

    public bool IsStrip { get; }

    public string Label => IsStrip ? "2×6 strips" : "4×6 photos";

    /// <summary>Two-way bound to the switch; the editor's ToggleSize saves it.</summary>
    [ObservableProperty]
    public partial bool IsEnabled { get; set; }

    /// <summary>The saved driver settings pre-date the installed driver.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusLine))]
    public partial bool IsStale { get; private set; }

    public string? StatusLine => IsStale ? "Printer settings pre-date the installed driver. Open printer settings to save them again." : null;

    public void RefreshStatus(bool stale) => IsStale = stale;
}
