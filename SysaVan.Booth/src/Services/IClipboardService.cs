namespace SysaVan.Booth.Services;

/// <summary>Sets text on the clipboard.</summary>
public interface IClipboardService
{
    /// <summary>
    /// Returns false when the text could not be placed on the clipboard.
    /// </summary>
    bool TrySetText(string text);
}
