/*
 * Outcome of a diagnostics export: a zip path with its byte count, a cancellation, or a failure
 * message.
 */
namespace SysaVan.Booth.Services.Diagnostics;

public abstract record DiagnosticsExportResult
{
    public sealed record Ok(string ZipPath, long ByteCount) : DiagnosticsExportResult;

    public sealed record Cancelled : DiagnosticsExportResult;

    public sealed record Failed(string Message) : DiagnosticsExportResult;
}
