using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SysaVan.Booth.Services;
using SysaVan.Booth.Services.Capture;

namespace SysaVan.Booth.ViewModels;

/// <summary>
/// Settings: the Event tab (device name, guided setup, sign out), Printing (printer cards and the
/// event's auto-print card) and Camera, shown only while camera capture is on.
/// The camera tab's view models stand in SettingsViewModel.Camera.cs.
/// </summary>
public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly ITokenStore _tokens;
    private readonly ICaptureEnabledState? _capture;

    public SettingsViewModel(PrinterConfigEditorViewModel printerConfigEditor, EventAutoPrintCardViewModel eventAutoPrint,
        ITokenStore tokens, ICaptureEnabledState? capture = null)
    {
        PrinterConfigEditor = printerConfigEditor;
        EventAutoPrint = eventAutoPrint;
        _tokens = tokens;
        _capture = capture;
        if (_capture is not null) _capture.Changed += (_, _) => OnPropertyChanged(nameof(ShowsCameraTab));
    }

    public event EventHandler? SettingsClosed;
    public event EventHandler? UnpairRequested;
    public event EventHandler? SetupGuideRequested;

    public PrinterConfigEditorViewModel PrinterConfigEditor { get; }

    public EventAutoPrintCardViewModel EventAutoPrint { get; }

    /// <summary>"Back" or "Back to event": the shell sets it on every show.</summary>
    [ObservableProperty]
    public partial string BackLabel { get; set; } = "Back";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEventTab), nameof(IsPrintingTab), nameof(IsCameraTab))]
    public partial SettingsTab ActiveTab { get; private set; }

    public bool IsEventTab => ActiveTab == SettingsTab.Event;
    public bool IsPrintingTab => ActiveTab == SettingsTab.Printing;
    public bool IsCameraTab => ActiveTab == SettingsTab.Camera;

    public bool ShowsCameraTab => _capture?.IsEnabled ?? false;

    public string DeviceName => _tokens.Current?.DeviceName ?? string.Empty;

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await _tokens.LoadAsync(cancellationToken).ConfigureAwait(true);
        NotifyDeviceNameChanged();
    }

    /// <summary>The cloud renamed the booth; the Event tab reads the name again.</summary>
    public void NotifyDeviceNameChanged() => OnPropertyChanged(nameof(DeviceName));

    /// <summary>Camera capture was turned off while the camera tab was open: fall back to the Event tab.</summary>
    public void LeaveCameraTabIfHidden()
    {
        if (IsCameraTab && !ShowsCameraTab) ActiveTab = SettingsTab.Event;
    }

    [RelayCommand]
    private void SwitchTab(SettingsTab tab)
    {
        var wasCameraTab = IsCameraTab;
        ActiveTab = tab == SettingsTab.Camera && !ShowsCameraTab ? SettingsTab.Event : tab;
        // The camera is entered and left as the tab comes and goes, as the view's load and unload do.
        if (IsCameraTab && !wasCameraTab) _ = Camera?.EnterAsync();
        else if (wasCameraTab && !IsCameraTab) _ = Camera?.LeaveAsync();
        if (IsPrintingTab)
        {
            PrinterConfigEditor.Refresh();
            _ = EventAutoPrint.RefreshAsync();
        }
    }

    [RelayCommand]
    private void Close() => SettingsClosed?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private void Unpair() => UnpairRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private void OpenSetupGuide() => SetupGuideRequested?.Invoke(this, EventArgs.Empty);
}
