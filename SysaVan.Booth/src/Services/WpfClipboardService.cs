using System.Runtime.InteropServices;
using System.Windows;

namespace SysaVan.Booth.Services;

/// <summary>
/// WPF implementation of <see cref="IClipboardService"/>. Wraps
/// <see cref="Clipboard.SetText(string)"/> with a single retry on
/// <see cref="COMException"/> -- WPF talks to the OLE clipboard which is
/// occasionally locked by another process, and a second attempt
/// usually succeeds. Catches
/// <see cref="COMException"/> explicitly rather than swallowing all
/// exceptions so callers still see programming errors propagate.
/// </summary>
public sealed class WpfClipboardService : IClipboardService
{
    public bool TrySetText(string? text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        try
        {
            // Empty or null text returns false before reaching the clipboard, so clearing it is
            // never done through this method.
            Clipboard.SetText(text);
            return true;
        }
        catch (COMException)
        {
            // Retry once -- transient OLE lock. Second attempt result is
            // reported as-is; we do not loop or back off further.
            try
            {
                // Only COMException is retried; any other exception from either attempt propagates
                // to the caller.
                Clipboard.SetText(text);
                return true;
            }
            catch (COMException)
            {
                return false;
            }
        }
    }
}
