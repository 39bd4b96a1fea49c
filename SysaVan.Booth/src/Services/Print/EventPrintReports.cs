using SysaVan.Booth.Services.Storage;

namespace SysaVan.Booth.Services.Print;

/// <summary>The events' print counts the heartbeat still has to report.</summary>
public interface IEventPrintReports
{
    Task<IReadOnlyList<EventPrintCount>> PendingAsync(CancellationToken ct);

    void MarkReported(IReadOnlyList<EventPrintCount> sent);
}

/// <summary>Over the event sessions of the signed-in account; a few events per heartbeat.</summary>
public sealed class EventPrintReports : IEventPrintReports
{
    private const int MaxPerReport = 50;

    private readonly IEventSessionRepository _sessions;
    private readonly ITokenStore _tokens;

    public EventPrintReports(IEventSessionRepository sessions, ITokenStore tokens)
    {
        _sessions = sessions;
        _tokens = tokens;
    }

    public async Task<IReadOnlyList<EventPrintCount>> PendingAsync(CancellationToken ct)
    {
        var token = _tokens.Current ?? await _tokens.LoadAsync(ct).ConfigureAwait(false);
        return _sessions.ListPrintCountsToReport(MaxPerReport, token?.CompanyId);
    }

    public void MarkReported(IReadOnlyList<EventPrintCount> sent)
    {
        foreach (var count in sent)
        {
            _sessions.MarkPrintsReported(count.EventId, count.Printed);
        }
    }
}
