namespace SysaVan.Booth.ViewModels;

/// <summary>The settings screen's tabs.</summary>
public enum SettingsTab
{
    Event,
    Printing,
    Camera,
}
