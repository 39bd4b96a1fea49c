using System.Windows;
using SysaVan.Booth.Views.Dialogs;

namespace SysaVan.Booth.Services;

/// <summary>
/// <see cref="IConfirmationDialogService"/> over the booth's own dialog (<see cref="AppDialogWindow"/>), shown
/// modally over the main window when it is on screen.
/// </summary>
public sealed class StyledConfirmationDialogService : IConfirmationDialogService
{
    public bool Confirm(string title, string message, string confirmLabel, bool destructive = false, string? cancelLabel = null) =>
        Show(dialog => dialog.ConfigureConfirm(title, message, confirmLabel, cancelLabel ?? "Cancel", destructive));

    public void Inform(string title, string message) => Show(dialog => dialog.ConfigureInform(title, message));

    public bool OfferUpdate(string title, string message) =>
        Show(dialog => dialog.ConfigureConfirm(title, message, "Download", "Later", destructive: false));

    // Callers may be off the UI thread (a hosted service's update offer); the dialog runs on it.
    private static bool Show(Action<AppDialogWindow> configure) =>
        Application.Current.Dispatcher.Invoke(() =>
        {
            var dialog = new AppDialogWindow();
            configure(dialog);
            // The scrim covers the owner; a minimised or hidden main window (tray start) owns nothing.
            if (Application.Current.MainWindow is { IsVisible: true, WindowState: not WindowState.Minimized } owner)
            {
                dialog.Owner = owner;
                dialog.Width = owner.ActualWidth;
                dialog.Height = owner.ActualHeight;
            }
            else
            {
                dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            dialog.ShowDialog();
            return dialog.Confirmed;
        });
}
