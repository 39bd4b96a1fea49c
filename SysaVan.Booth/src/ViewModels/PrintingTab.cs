namespace SysaVan.Booth.ViewModels;

/// <summary>The dashboard's Printing window tabs.</summary>
public enum PrintingTab
{
    Photos,
    Queue,
    Settings,
}
