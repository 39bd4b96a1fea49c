namespace SysaVan.Booth.Services.Capture.Kiosk;

/// <summary>Mints the share screen's guest link for a session's files.</summary>
public interface IGuestQrLink
{
    Task<GuestQrMint> MintAsync(string eventId, GuestQrFiles files, CancellationToken ct);
}

/// <param name="GuestVisible">The cloud ids of the files guests see.</param>
/// <param name="AiCollection">On «AI Call», every named file's id (cloud or upload-url); else null.</param>
/// <param name="GuestVisibleLanded">Every visible file has its real cloud id, not an upload-url id.</param>
public sealed record GuestQrFiles(IReadOnlyList<string> GuestVisible, IReadOnlyList<string>? AiCollection, bool GuestVisibleLanded);

/// <param name="Url">The guest link; null when none was made.</param>
/// <param name="Transient">No link this time, but asking again may give one.</param>
/// <param name="AiOff">The cloud said AI is off for the event.</param>
public sealed record GuestQrMint(string? Url, bool Transient, bool AiOff)
{
    public bool TryAgain => Transient;
}
