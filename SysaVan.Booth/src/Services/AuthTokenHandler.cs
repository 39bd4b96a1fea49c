using System.Net.Http.Headers;

namespace SysaVan.Booth.Services;

/// <summary>
/// Puts the device's bearer token and install id on every request of the authenticated
/// client. Without a token the request goes out bare and the cloud answers 401.
/// </summary>
public sealed class AuthTokenHandler : DelegatingHandler
{
    private readonly IAuthHeaderProvider _headers;

    public AuthTokenHandler(IAuthHeaderProvider headers) => _headers = headers;

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (_headers.GetBearerToken() is { Length: > 0 } token)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (_headers.GetInstallId() is { Length: > 0 } installId)
            request.Headers.TryAddWithoutValidation("X-Install-Id", installId);
        return base.SendAsync(request, cancellationToken);
    }
}
