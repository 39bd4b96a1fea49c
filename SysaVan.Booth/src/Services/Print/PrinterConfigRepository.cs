/*
 * Reads and writes printer configuration rows in SQLite, opening a fresh connection from
 * IDeviceDatabase for every call. Both listings share one column list, and Query maps the columns
 * by position. Insert and Update share Bind, which turns booleans into 0/1 integers and the
 * timestamp into a UTC round-trip string.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using SysaVan.Booth.Services.Storage;

namespace SysaVan.Booth.Services.Print;

/// <summary>SQLite-backed persistence for the <c>printer_configs</c> table, in id order.</summary>
public sealed class PrinterConfigRepository : IPrinterConfigRepository
{
    private readonly IDeviceDatabase _db;

    /// <summary>
    /// This column order is the contract for Query's ordinal reads, so adding or moving a column
    /// means changing both.
    /// </summary>
    private const string SelectAllColumns =
        "SELECT id, name, windows_printer_name, paper_size, is_strip_config, fit_mode, offset_x, offset_y,\n" +
        "       bleed_px, enabled, created_at, updated_at, driver_settings, auto_print,\n" +
        "       auto_print_originals, auto_print_transforms\n" +
        "FROM printer_configs";

    public PrinterConfigRepository(IDeviceDatabase db)
    {
        _db = db;
    }

    public IReadOnlyList<PrinterConfig> ListAll() => Query($"{SelectAllColumns} ORDER BY id;");

    public IReadOnlyList<PrinterConfig> ListEnabled() => Query($"{SelectAllColumns} WHERE enabled = 1 ORDER BY id;");

    /// <summary>created_at and updated_at both take <paramref name="now"/>; the config's own Id is ignored.</summary>
    public long Insert(PrinterConfig config, DateTimeOffset now)
    {
        using var s = _db.OpenConnection();
        using var c = s.CreateCommand();
        c.CommandText = """
            INSERT INTO printer_configs
                (name, windows_printer_name, paper_size, is_strip_config, fit_mode, offset_x, offset_y,
                 bleed_px, enabled, created_at, updated_at, driver_settings, auto_print,
                 auto_print_originals, auto_print_transforms)
            VALUES
                ($name, $printer, $paper, $strip, $fit, $offsetX, $offsetY,
                 $bleed, $enabled, $nowIso, $nowIso, $driver, $autoPrint,
                 $autoOriginals, $autoTransforms);
            SELECT last_insert_rowid();
            """;
        Bind(c, config, now);
        // The batch's second statement returns the new rowid as a long. Any other result comes
        // back as 0.
        return c.ExecuteScalar() is long id ? id : 0;
    }

    public void Update(PrinterConfig config, DateTimeOffset now)
    {
        using var s = _db.OpenConnection();
        using var c = s.CreateCommand();
        // created_at is not in the SET list, so it keeps its insert time. An id with no matching
        // row updates nothing and raises no error.
        c.CommandText = """
            UPDATE printer_configs
               SET name = $name, windows_printer_name = $printer, paper_size = $paper,
                   is_strip_config = $strip, fit_mode = $fit, offset_x = $offsetX, offset_y = $offsetY,
                   bleed_px = $bleed, enabled = $enabled, updated_at = $nowIso, driver_settings = $driver,
                   auto_print = $autoPrint, auto_print_originals = $autoOriginals,
                   auto_print_transforms = $autoTransforms
             WHERE id = $id;
            """;
        Bind(c, config, now);
        // Added after Bind because Bind also serves Insert, which takes no id.
        c.Parameters.AddWithValue("$id", config.Id);
        c.ExecuteNonQuery();
    }

    public void Delete(long id)
    {
        using var s = _db.OpenConnection();
        using var c = s.CreateCommand();
        // Deleting an id that doesn't exist affects no rows and raises nothing.
        c.CommandText = "DELETE FROM printer_configs WHERE id = $id;";
        c.Parameters.AddWithValue("$id", id);
        c.ExecuteNonQuery();
    }

    private static void Bind(SqliteCommand c, PrinterConfig config, DateTimeOffset now)
    {
        c.Parameters.AddWithValue("$name", config.Name);
        c.Parameters.AddWithValue("$printer", config.WindowsPrinterName);
        c.Parameters.AddWithValue("$paper", config.PaperSize);
        c.Parameters.AddWithValue("$strip", config.IsStripConfig ? 1 : 0);
        c.Parameters.AddWithValue("$fit", config.FitMode);
        c.Parameters.AddWithValue("$offsetX", config.OffsetX);
        c.Parameters.AddWithValue("$offsetY", config.OffsetY);
        c.Parameters.AddWithValue("$bleed", config.BleedPx);
        c.Parameters.AddWithValue("$enabled", config.Enabled ? 1 : 0);
        // Converted to UTC before the "o" format, so every stored timestamp has the same +00:00
        // offset form and parses back exactly in Query.
        c.Parameters.AddWithValue("$nowIso", now.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
        // A null blob must go in as DBNull.Value. Query returns it as null through IsDBNull.
        c.Parameters.AddWithValue("$driver", (object?)config.DriverSettings ?? DBNull.Value);
        c.Parameters.AddWithValue("$autoPrint", config.AutoPrint ? 1 : 0);
        c.Parameters.AddWithValue("$autoOriginals", config.AutoPrintOriginals ? 1 : 0);
        c.Parameters.AddWithValue("$autoTransforms", config.AutoPrintTransforms ? 1 : 0);
    }

    private List<PrinterConfig> Query(string sql)
    {
        using var s = _db.OpenConnection();
        using var c = s.CreateCommand();
        c.CommandText = sql;
        var rows = new List<PrinterConfig>();
        using var r = c.ExecuteReader();
        while (r.Read())
        {
            // The ordinals follow SelectAllColumns: 4, 9 and 13–15 are the 0/1 flags, 6–8 are the
            // offsets and bleed, 10–11 are the timestamps, and 12 is the driver blob.
            rows.Add(new PrinterConfig(
                r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetInt64(4) != 0, r.GetString(5),
                r.GetInt32(6), r.GetInt32(7), r.GetInt32(8), r.GetInt64(9) != 0,
                DateTimeOffset.Parse(r.GetString(10), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                DateTimeOffset.Parse(r.GetString(11), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                r.IsDBNull(12) ? null : (byte[])r.GetValue(12),
                r.GetInt64(13) != 0, r.GetInt64(14) != 0, r.GetInt64(15) != 0));
        }
        return rows;
    }
}
