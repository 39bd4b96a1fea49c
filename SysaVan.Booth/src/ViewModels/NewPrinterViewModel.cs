/*
 * Holds one printer's name with its detection state and attention reason, and re-announces the
 * computed status label whenever either observable value changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SysaVan.Booth.ViewModels;

public sealed partial class NewPrinterViewModel : ObservableObject
{
    public NewPrinterViewModel(string windowsPrinterName, bool isDetected, string? attentionReason = null)
    {
        WindowsPrinterName = windowsPrinterName;
        // Assigning the backing fields directly skips the generated setters, so construction
        // raises no change notifications.
        _isDetected = isDetected;
        _attentionReason = attentionReason;
    }

    public string WindowsPrinterName { get; }

    /// <summary>
    /// Any display that falls back to ToString shows the printer name.
    /// </summary>
    public override string ToString() => WindowsPrinterName;

    /// <summary>Row status text built from the detection state and the attention reason.</summary>
    public string StatusLabel =>
        WizardPrinterCardViewModel.StatusLabelFor(
            isInstalled: true, isDetected: IsDetected, attentionReason: AttentionReason);

    /// <summary>
    /// StatusLabel is recomputed on every read and raises nothing itself, so these attributes
    /// announce it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusLabel))]
    private bool _isDetected;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusLabel))]
    private string? _attentionReason;
}
