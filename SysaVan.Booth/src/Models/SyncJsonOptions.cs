using System.Text.Json;

namespace SysaVan.Booth.Models;

/// <summary>
/// JSON options shared by the saved sync manifest and the device API: camelCase names,
/// case-insensitive reads.
/// </summary>
public static class SyncJsonOptions
{
    public static readonly JsonSerializerOptions Default = new(JsonSerializerDefaults.Web);
}
