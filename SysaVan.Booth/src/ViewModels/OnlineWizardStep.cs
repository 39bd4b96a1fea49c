namespace SysaVan.Booth.ViewModels;

/// <summary>The online start wizard's steps.</summary>
public enum OnlineWizardStep
{
    SelectFolder,
    Printing,
    Ready,
}
