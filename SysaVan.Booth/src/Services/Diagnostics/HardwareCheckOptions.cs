/*
 * Parses the booth's hardware-check switches from the raw argument list. IsRequested is the gate,
 * and Parse then builds the options. Every flag is matched case-insensitively, and without a
 * report folder the report goes to a timestamped folder under the data directory.
 */
using System.Globalization;

namespace SysaVan.Booth.Services.Diagnostics;

/// <summary>
/// The hardware check's command line: <c>SysaVan.exe --hardware-check [--report FOLDER]
/// [--printer NAME] [--no-print]</c>. Without <c>--report</c> the report goes to
/// <c>&lt;data&gt;/hardware-check/&lt;yyyyMMdd-HHmmss&gt;</c>.
/// </summary>
public sealed record HardwareCheckOptions(string ReportFolder, string? Printer, bool NoPrint)
{
    public const string Argument = "--hardware-check";

    public static bool IsRequested(IReadOnlyList<string> args) =>
        args.Contains(Argument, StringComparer.OrdinalIgnoreCase);

    public static HardwareCheckOptions Parse(IReadOnlyList<string> args, string dataDirectory, DateTimeOffset now) =>
        new(ValueOf(args, "--report")
                ?? Path.Combine(dataDirectory, "hardware-check", now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)),
            ValueOf(args, "--printer"),
            args.Contains("--no-print", StringComparer.OrdinalIgnoreCase));

    private static string? ValueOf(IReadOnlyList<string> args, string name)
    {
        // The loop stops one short of the end, so a flag in last place with no value after it
        // counts as absent and yields null. The first occurrence wins.
        for (var i = 0; i < args.Count - 1; i++)
        {
            if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
            {
                return args[i + 1];
            }
        }

        return null;
    }
}
