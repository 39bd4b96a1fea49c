using System.Windows;
using H.NotifyIcon.Core;

namespace SysaVan.Booth.Services;

/// <summary>Shows toasts as tray balloons; with no tray icon up (or no WPF application) the notice is dropped.</summary>
public sealed class TaskbarIconToastNotifier : IToastNotifier
{
    private readonly TaskbarIconRegistry _registry;

    public TaskbarIconToastNotifier(TaskbarIconRegistry registry) => _registry = registry;

    public void Show(string title, string message)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null) return;
        dispatcher.InvokeAsync(() => _registry.Current?.ShowNotification(title, message, NotificationIcon.Info));
    }
}
