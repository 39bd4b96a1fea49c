namespace SysaVan.Booth.Services.Capture;

/// <summary>The booth's printers taken together.</summary>
public enum PrinterLevel
{
    None,
    Ready,
    NeedsAttention,
    NotConnected,
}
