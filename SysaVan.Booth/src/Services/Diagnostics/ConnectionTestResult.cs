/*
 * Holds a connection test's outcome: a pass flag, an optional upload rate and an optional failure
 * reason.
 */
namespace SysaVan.Booth.Services.Diagnostics;

public sealed record ConnectionTestResult(bool Ok, double? UploadMbps, string? FailureReason);
