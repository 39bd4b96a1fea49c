namespace SysaVan.Booth.Services.Print;

/// <summary>The spooler reads the print path needs (SystemPrintingSpoolerGateway).</summary>
public interface ISpoolerGateway
{
    SpoolerQueueSnapshot? TryGetQueueSnapshot(string windowsPrinterName);
    string? TryGetPortName(string windowsPrinterName);
    bool? IsJobPresent(string windowsPrinterName, string documentName);
    bool TryCancelJob(string windowsPrinterName, string documentName);
}

/// <summary>One read of a printer's Windows queue: its job count and whether it can print.</summary>
public sealed record SpoolerQueueSnapshot(int Jobs, PrinterReachability State, string? Reason);

public enum PrinterReachability
{
    Ready,
    NeedsAttention,
    NotDetected,
}
