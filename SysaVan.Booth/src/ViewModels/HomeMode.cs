namespace SysaVan.Booth.ViewModels;

/// <summary>How an event is started from home: online (synced, uploads) or as an offline station.</summary>
public enum HomeMode
{
    Online,
    Offline,
}
