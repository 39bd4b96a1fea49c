/*
 * Parses the worker's command line into an immutable options record. Each flag must be followed by
 * a value, and each match replaces the record with a copy through `with`, so if a flag repeats,
 * the later one wins. Any error stops parsing at once, returning null and a message. The result
 * must name a pipe, a probe folder, or both.
 */
using System.Globalization;

namespace SysaVan.CameraWorker;

/// <summary>
/// What the worker was started with: <c>--pipe NAME [--fake FOLDER] [--staging FOLDER]</c> as the
/// booth launches it, or <c>--probe FOLDER [--shots N] [--seconds N]</c> to diagnose a camera.
/// </summary>
internal sealed record WorkerOptions
{
    public string? PipeName { get; init; }
    public string? FakeFolder { get; init; }
    /// <summary>
    /// If no staging folder is given, it defaults to SysaVan/capture-staging under the user's temp
    /// folder.
    /// </summary>
    public string StagingFolder { get; init; } = Path.Combine(Path.GetTempPath(), "SysaVan", "capture-staging");
    public string? ProbeFolder { get; init; }
    /// <summary>
    /// The defaults for a probe are 5 shots and 10 seconds.
    /// </summary>
    public int ProbeShots { get; init; } = 5;
    public int ProbeSeconds { get; init; } = 10;

    public const string Usage =
        "usage: SysaVan.CameraWorker --pipe NAME [--fake FOLDER] [--staging FOLDER]\n" +
        "       SysaVan.CameraWorker --probe FOLDER [--shots N] [--seconds N]";

    /// <summary>Null with the reason when the arguments can't be used.</summary>
    public static WorkerOptions? Parse(IReadOnlyList<string> args, out string? error)
    {
        var options = new WorkerOptions();
        error = null;
        for (var i = 0; i < args.Count; i++)
        {
            var flag = args[i];
            // Every flag needs a value, so the value check comes before the flag is recognised: a
            // lone "--bogus" reports "--bogus needs a value" rather than an unknown argument.
            if (i + 1 >= args.Count || string.IsNullOrWhiteSpace(args[i + 1]))
            {
                error = $"{flag} needs a value";
                return null;
            }

            // The ++i also skips past the value, so the next pass of the loop lands on the next
            // flag.
            var value = args[++i];
            switch (flag)
            {
                case "--pipe": options = options with { PipeName = value }; break;
                case "--fake": options = options with { FakeFolder = value }; break;
                case "--staging": options = options with { StagingFolder = value }; break;
                case "--probe": options = options with { ProbeFolder = value }; break;
                // If TryCount fails, the guard is false and "--shots" falls through to the error
                // case below.
                case "--shots" when TryCount(value, out var shots): options = options with { ProbeShots = shots }; break;
                case "--seconds" when TryCount(value, out var seconds): options = options with { ProbeSeconds = seconds }; break;
                case "--shots" or "--seconds":
                    error = $"{flag} needs a whole number of at least 1, not '{value}'";
                    return null;
                default:
                    error = $"unknown argument '{flag}'";
                    return null;
            }
        }

        // Only one of the two is needed. Giving both is accepted.
        if (options.PipeName is null && options.ProbeFolder is null)
        {
            error = "--pipe or --probe is required";
            return null;
        }

        return options;
    }

    private static bool TryCount(string value, out int count) =>
        int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out count) && count >= 1;
}
