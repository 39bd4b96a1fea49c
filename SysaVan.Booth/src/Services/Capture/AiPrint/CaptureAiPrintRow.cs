/*
 * Carries one session's AI print state as an immutable positional record.
 */
namespace SysaVan.Booth.Services.Capture.AiPrint;

/// <summary>
/// One session's row.
/// </summary>
public sealed record CaptureAiPrintRow(
    string SessionId,
    string EventId,
    DateTimeOffset KeptAt,
    string AiKind,
    IReadOnlyList<string> Sources,
    string Status,
    string? Reason,
    string? SheetPath,
    long? PrintQueueId)
{
    /// <summary>
    /// Outside the positional parameters, so it stays null unless an object initializer sets it.
    /// </summary>
    public string? SessionMode { get; init; }
}
