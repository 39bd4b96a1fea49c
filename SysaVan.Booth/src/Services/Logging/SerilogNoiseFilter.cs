using Serilog;
using Serilog.Events;

namespace SysaVan.Booth.Services.Logging;

/// <summary>
/// Raises the minimum level of chatty framework log sources (HTTP client,
/// ASP.NET Core, hosting lifetime) to <see cref="QuietLevel"/> (Warning), so
/// their routine lines do not flood the sinks.
/// </summary>
internal static class SerilogNoiseFilter
{
    public const LogEventLevel QuietLevel = LogEventLevel.Warning;

    public static readonly IReadOnlyList<string> QuietSources =
    [
        "System.Net.Http.HttpClient",
        "Microsoft.AspNetCore",
        "Microsoft.Hosting.Lifetime",
    ];

    public static LoggerConfiguration ApplyQuietSources(this LoggerConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        foreach (var source in QuietSources)
        {
            // Override applies to the named source prefix, so child categories under it are
            // quieted as well.
            configuration = configuration.MinimumLevel.Override(source, QuietLevel);
        }

        return configuration;
    }
}
