using System.Globalization;

namespace SysaVan.Booth.Services.Print;

/// <summary>
/// The printer-selector wire format and its one shared reading. The operator's
/// stored selection is CSV printer ids, trimmed, with unparsable and unknown
/// entries ignored; an absent selection means all enabled printers.
/// </summary>
public static class PrintRunSelection
{
    /// <summary>The selector's CSV into ids, invariant-culture, unparsable and
    /// blank entries dropped; <c>null</c> only when the wire itself is absent,
    /// which callers read as all enabled printers.</summary>
    public static IReadOnlyList<long>? Parse(string? wire)
    {
        if (wire is null)
        {
            return null;
        }

        // A wire such as " 3, ,x,5" gives [3, 5]: entries are trimmed, blanks are dropped, and
        // entries that do not parse are dropped.
        var parts = wire.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        var ids = new List<long>(parts.Length);
        foreach (var part in parts)
        {
            // NumberStyles.None accepts digits only, so signs, thousands separators and inner
            // spaces make an entry unparsable.
            if (long.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out var id))
            {
                ids.Add(id);
            }
        }

        return ids;
    }

    /// <summary>Render the selector wire format.</summary>
    public static string Join(IEnumerable<long> ids) =>
        string.Join(',', ids.Select(i => i.ToString(CultureInfo.InvariantCulture)));

    /// <summary>The printers a print run releases to: the selector's ids within the
    /// operator's enabled list, in their configured order. A selection naming
    /// nothing current releases nothing; an absent selection releases them all.</summary>
    public static IReadOnlyList<PrinterConfig> EffectiveConfigs(
        string? selectionWire, IReadOnlyList<PrinterConfig> enabledConfigs)
    {
        var ids = Parse(selectionWire);
        if (ids is null)
        {
            return enabledConfigs;
        }

        // An empty wire means the operator cleared the selection, so it releases no printers,
        // unlike an absent wire, which releases all enabled ones.
        if (ids.Count == 0)
        {
            return [];
        }

        var idSet = new HashSet<long>(ids);
        // The enabled list's order is kept, and duplicate ids in the selection do not duplicate
        // printers.
        return enabledConfigs.Where(c => idSet.Contains(c.Id)).ToList();
    }
}
