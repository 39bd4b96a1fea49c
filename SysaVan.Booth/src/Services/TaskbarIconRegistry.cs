using H.NotifyIcon;

namespace SysaVan.Booth.Services;

/// <summary>Holds the tray icon while the tray service has it up, so toasts and other UI reach it.</summary>
public sealed class TaskbarIconRegistry
{
    public TaskbarIcon? Current { get; set; }
}
