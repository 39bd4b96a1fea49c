namespace SysaVan.Booth.Services.Network;

/// <summary>
/// Escapes the characters that are special in WIFI: payload fields.
/// </summary>
internal static class WifiPayloadEscape
{
    // Order matters: escape backslash first so subsequent inserted backslashes
    // don't get re-doubled.
    public static string Escape(string? raw)
    {
        // A null or empty value becomes an empty field instead of throwing.
        if (string.IsNullOrEmpty(raw))
        {
            return string.Empty;
        }

        // Example: a;b\ becomes a\;b\\
        return raw.Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace(";", "\\;", StringComparison.Ordinal)
            .Replace(",", "\\,", StringComparison.Ordinal)
            .Replace(":", "\\:", StringComparison.Ordinal)
            .Replace("\"", "\\\"", StringComparison.Ordinal);
    }
}
