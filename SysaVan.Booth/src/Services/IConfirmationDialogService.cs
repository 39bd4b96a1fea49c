namespace SysaVan.Booth.Services;

/// <summary>Modal yes/no confirmation for destructive or navigational actions.</summary>
public interface IConfirmationDialogService
{
    /// <summary>
    /// True only when the user chooses the confirm action; destructive marks the action as one that
    /// removes or discards something.
    /// </summary>
    bool Confirm(string title, string message, string confirmLabel, bool destructive = false, string? cancelLabel = null);

    void Inform(string title, string message);

    /// <summary>
    /// True when the user accepts the offered update.
    /// </summary>
    bool OfferUpdate(string title, string message);
}
