using System.Reflection;

namespace SysaVan.Booth;

/// <summary>
/// Single source of truth for the booth app's version. Reads the assembly's
/// AssemblyInformationalVersion (e.g. "0.1.2" or "0.1.2-alpha.0+abc123").
/// </summary>
internal static class AppVersion
{
    /// <summary>
    /// Falls back to "unknown" if the attribute is missing.
    /// </summary>
    public static string Current { get; } =
        typeof(AppVersion).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion
        ?? "unknown";
}
