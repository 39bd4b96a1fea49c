namespace SysaVan.Booth.Services;

/// <summary>Shows a short notice from the tray, outside the window.</summary>
public interface IToastNotifier
{
    void Show(string title, string message);
}
