using SysaVan.Booth.Models;

namespace SysaVan.Booth.Services;

/// <summary>Pairs this booth with a code, and signs it out (PairingApiClient).</summary>
public interface IPairingApiClient
{
    Task<PairResult> PairAsync(string code, string installId, string deviceName, CancellationToken cancellationToken);
    Task<bool> SignOutAsync(string token, string installId, CancellationToken cancellationToken);
}
