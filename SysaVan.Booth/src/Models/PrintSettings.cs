using System.Text.Json.Serialization;

namespace SysaVan.Booth.Models;

/// <summary>
/// Persisted print-page preferences for the offline station.
/// </summary>
public sealed record PrintSettings
{
    /// <summary>
    /// Cap on print pages for one guest. <c>null</c> (the default) disables the limit.
    /// </summary>
    [JsonPropertyName("maxPrintsPerGuest")]
    public int? MaxPrintsPerGuest { get; init; }

    /// <summary>
    /// Distribute a print's copies across the station's printers instead of printing
    /// them all on one printer. Default off.
    /// </summary>
    [JsonPropertyName("spreadCopiesAcrossPrinters")]
    public bool SpreadCopiesAcrossPrinters { get; init; }

    // Default is "no limit" (null).
    public static PrintSettings Defaults => new();
}
