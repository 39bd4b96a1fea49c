using SysaVan.Booth.Services.Network.Models;

namespace SysaVan.Booth.Services.Network;

/// <summary>The text QR codes carry (QrCodeBuilder).</summary>
public interface IQrCodeBuilder
{
    string BuildWifiPayload(WifiCredentials credentials);
    string BuildUrlPayload(string url);
}
