namespace SysaVan.Booth.Services.Diagnostics;

/// <summary>The dashboard's speed test (ConnectionTestService).</summary>
public interface IConnectionTestService
{
    Task<ConnectionTestResult> RunAsync(string eventId, CancellationToken ct);
}
