namespace SysaVan.Booth.Services.Variants;

using System;

/// <summary>
/// One row per transform outcome, OK or FAIL. Reason holds a short error summary.
/// </summary>
public sealed record TransformRow(
    string CloudMediaId,
    string FilePath,
    bool IsFailed,
    TimeSpan Elapsed,
    string Reason);
