using CommunityToolkit.Mvvm.Input;
using SysaVan.Booth.ViewModels.Capture;

namespace SysaVan.Booth.ViewModels;

/// <summary>Settings › Camera: the camera's settings and its check (ViewModels/Capture).</summary>
public sealed partial class SettingsViewModel
{
    public SettingsViewModel(PrinterConfigEditorViewModel printerConfigEditor, EventAutoPrintCardViewModel eventAutoPrint,
        SysaVan.Booth.Services.ITokenStore tokens, SysaVan.Booth.Services.Capture.ICaptureEnabledState capture,
        CameraSettingsViewModel camera, CameraCheckViewModel cameraCheck)
        : this(printerConfigEditor, eventAutoPrint, tokens, capture)
    {
        Camera = camera;
        CameraCheck = cameraCheck;
    }

    public CameraSettingsViewModel? Camera { get; }

    public CameraCheckViewModel? CameraCheck { get; }

    /// <summary>The camera tab opens the check over Settings, which the page shows while ShowsInSettings.</summary>
    [RelayCommand]
    private Task OpenCameraCheckAsync() => CameraCheck?.OpenAsync(CameraCheckHost.Settings) ?? Task.CompletedTask;
}
