using System.Net;

namespace SysaVan.Booth.Services;

/// <summary>
/// Raises the app-wide notices a status of the authenticated client means, whichever client
/// made the call: 402 marks the subscription lapsed, 401 the credential refused. The response
/// itself goes back to the caller unchanged, which maps it to its own result.
/// </summary>
public sealed class BoothHttpStatusHandler : DelegatingHandler
{
    private readonly SubscriptionStatusService _subscription;
    private readonly SignInStatusService _signIn;

    public BoothHttpStatusHandler(SubscriptionStatusService subscription, SignInStatusService signIn)
    {
        _subscription = subscription;
        _signIn = signIn;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.PaymentRequired) _subscription.MarkLapsed();
        else if (response.StatusCode == HttpStatusCode.Unauthorized) _signIn.MarkRefused();
        return response;
    }
}
