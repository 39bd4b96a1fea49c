namespace SysaVan.Booth.Services.Print;

/// <summary>
/// The outcome of a print request: the queued job ids and sheet count, or the
/// key that was rejected and why.
/// </summary>
public sealed record PrintEnqueueResult(
    IReadOnlyList<long> JobIds,
    string? RejectedKey = null,
    PrintRejectReason? Reason = null,
    int SheetsQueued = 0)
{
    /// <summary>
    /// A result counts as queued exactly when it has no reject reason, even when its job id list is
    /// empty.
    /// </summary>
    public bool Queued => !Reason.HasValue;
}
