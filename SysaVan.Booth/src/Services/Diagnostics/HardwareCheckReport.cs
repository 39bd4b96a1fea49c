/*
 * Collects hardware check steps in order and turns them into an overall result, an exit code and
 * two report files. Add appends steps. Passed, ExitCode and both renderings are recomputed from
 * the current list on each read, so they reflect every step added so far. Write saves a Markdown
 * table and an indented camelCase JSON file side by side, both UTF-8 without a byte order mark.
 */
using System.Text;
using System.Text.Json;

namespace SysaVan.Booth.Services.Diagnostics;

public sealed record HardwareCheckStep(string Name, HardwareCheckOutcome Outcome, string Detail)
{
    public static HardwareCheckStep Passed(string name, string detail) => new(name, HardwareCheckOutcome.Pass, detail);
    public static HardwareCheckStep Failed(string name, string detail) => new(name, HardwareCheckOutcome.Fail, detail);
    public static HardwareCheckStep Skipped(string name, string detail) => new(name, HardwareCheckOutcome.Skipped, detail);
}

/// <summary>What ran, what it found.</summary>
public sealed class HardwareCheckReport
{
    public const string MarkdownFile = "report.md";
    public const string JsonFile = "report.json";
    private static readonly JsonSerializerOptions _json = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    private readonly List<HardwareCheckStep> _steps = [];

    public HardwareCheckReport(string version, DateTimeOffset startedAt)
    {
        Version = version;
        StartedAt = startedAt;
    }

    public string Version { get; }
    public DateTimeOffset StartedAt { get; }
    public IReadOnlyList<HardwareCheckStep> Steps => _steps;
    /// <summary>
    /// Skipped steps do not count against the result, and an empty report passes because All is
    /// true on an empty list.
    /// </summary>
    public bool Passed => _steps.All(step => step.Outcome != HardwareCheckOutcome.Fail);
    public int ExitCode => Passed ? 0 : 1;

    public void Add(HardwareCheckStep step) => _steps.Add(step);

    public string ToMarkdown()
    {
        var builder = new StringBuilder();
        builder.Append(System.Globalization.CultureInfo.InvariantCulture, $"# Hardware check: {(Passed ? "PASS" : "FAIL")}\r\n\r\n");
        // The invariant culture keeps digits and separators the same whatever the machine's
        // locale, though the time is shown in its local zone.
        builder.Append(System.Globalization.CultureInfo.InvariantCulture, $"SysaVan {Version}, {StartedAt.ToLocalTime():yyyy-MM-dd HH:mm}.\r\n\r\n");
        builder.Append("| Step | Result | What it found |\r\n|---|---|---|\r\n");
        foreach (var step in _steps)
        {
            // A literal pipe would split the table cell, so a detail of "A|B" is written as "A/B";
            // step names are not escaped.
            builder.Append(System.Globalization.CultureInfo.InvariantCulture, $"| {step.Name} | {Word(step.Outcome)} | {step.Detail.Replace("|", "/", StringComparison.Ordinal)} |\r\n");
        }
        return builder.ToString();
    }

    public void Write(string folder)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, MarkdownFile), ToMarkdown(), new UTF8Encoding(false));
        // The anonymous object fixes the JSON keys as version, startedAt, passed and steps, and
        // any existing file is overwritten.
        File.WriteAllText(Path.Combine(folder, JsonFile), JsonSerializer.Serialize(new { Version, StartedAt, Passed, Steps = _steps }, _json), new UTF8Encoding(false));
    }

    /// <summary>
    /// Any outcome other than Pass or Fail is shown as lowercase "skipped".
    /// </summary>
    private static string Word(HardwareCheckOutcome outcome) => outcome switch
    {
        HardwareCheckOutcome.Pass => "PASS",
        HardwareCheckOutcome.Fail => "FAIL",
        _ => "skipped",
    };
}
