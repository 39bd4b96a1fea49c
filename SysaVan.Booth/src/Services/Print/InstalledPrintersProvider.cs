using System.Drawing.Printing;

namespace SysaVan.Booth.Services.Print;

/// <summary>The Windows print queues installed on this PC.</summary>
public interface IInstalledPrintersProvider
{
    IReadOnlyList<string> List();
}

public sealed class InstalledPrintersProvider : IInstalledPrintersProvider
{
    /// <summary>An unreadable spooler lists no printers.</summary>
    public IReadOnlyList<string> List()
    {
        try
        {
            return PrinterSettings.InstalledPrinters.Cast<string>().ToList();
        }
        catch (Exception)
        {
            return [];
        }
    }
}
