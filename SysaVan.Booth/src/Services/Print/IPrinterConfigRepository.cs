
namespace SysaVan.Booth.Services.Print;

/// <summary>The <c>printer_configs</c> table; see <see cref="PrinterConfigRepository"/>.</summary>
public interface IPrinterConfigRepository
{
    IReadOnlyList<PrinterConfig> ListAll();
    IReadOnlyList<PrinterConfig> ListEnabled();
    /// <summary>The new row's id.</summary>
    long Insert(PrinterConfig config, DateTimeOffset now);
    void Update(PrinterConfig config, DateTimeOffset now);
    void Delete(long id);
}
