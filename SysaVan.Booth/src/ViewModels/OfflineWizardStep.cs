namespace SysaVan.Booth.ViewModels;

/// <summary>The offline start wizard's steps.</summary>
public enum OfflineWizardStep
{
    SelectFolder,
    ConfigureWifi,
    Ready,
}
