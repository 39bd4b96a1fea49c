using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services;

namespace SysaVan.Booth.ViewModels;

public sealed partial class PairingViewModel : ObservableObject
{
    public const int PairingCodeLength = 6;
    public const string AllowedChars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    public const string RevocationBannerCopy = "This PC was revoked from the dashboard. Pair again to continue.";

    private readonly IPairingApiClient _api;
    private readonly ITokenStore _tokenStore;
    private readonly IInstallIdProvider _installIds;
    private readonly IExternalUrlOpener _urlOpener;
    private readonly TimeProvider _time;
    private readonly ILogger<PairingViewModel> _log;
    private readonly string _dashboardUrl;
    private CancellationTokenSource? _inflight;

    // Short pause after a successful pair before the window closes back
    // to the ready view. Keeps the success state readable rather than the
    // window snapping shut the instant the POST returns.
    private static readonly TimeSpan _successDelay = TimeSpan.FromMilliseconds(1500);

    public PairingViewModel(
        IPairingApiClient api,
        ITokenStore tokenStore,
        IInstallIdProvider installIds,
        IExternalUrlOpener urlOpener,
        TimeProvider time,
        IConfiguration configuration,
        ILogger<PairingViewModel> log)
    {
        _api = api;
        _tokenStore = tokenStore;
        _installIds = installIds;
        _urlOpener = urlOpener;
        _time = time;
        _log = log;
        // A missing config key falls back to the built-in dashboard address.
        _dashboardUrl = configuration["Dashboard:BaseUrl"] ?? "https://cloud.sysavan.com";
    }

    public static TimeSpan SuccessDelay => _successDelay;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
    [NotifyPropertyChangedFor(nameof(IsBusy))]
    private PairingState _state = PairingState.Default;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
    private string _code = string.Empty;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private string _successMessage = string.Empty;

    public bool IsBusy => State == PairingState.Validating;

    public event EventHandler<DeviceTokenInfo>? PairingSucceeded;

    /// <summary>
    /// Case-insensitive: lowercase input counts as allowed because it is upper-cased first.
    /// </summary>
    public static bool IsAllowedChar(char c) =>
        AllowedChars.Contains(char.ToUpperInvariant(c));

    /// <summary>Upper-cased, with spaces, dashes and other typed extras dropped.</summary>
    public static string NormalizeCode(string? code) =>
        new((code ?? string.Empty).Where(IsAllowedChar).Select(char.ToUpperInvariant).ToArray());

    [RelayCommand(CanExecute = nameof(CanSubmit))]
    private async Task SubmitAsync(CancellationToken cancellationToken)
    {
        // Normalize before the API call.
        string normalized = NormalizeCode(Code);
        // Too short or too long after normalizing stops here with no network call.
        if (normalized.Length != PairingCodeLength)
        {
            ErrorMessage = "Enter the full 6-character code.";
            State = PairingState.Error;
            return;
        }

        State = PairingState.Validating;
        ErrorMessage = string.Empty;

        // Cancel prior in-flight pair request.
        var prior = Interlocked.Exchange(ref _inflight, null);
        // Cancel before dispose so the older request sees cancellation and takes the silent catch
        // path.
        prior?.Cancel();
        prior?.Dispose();

        // The linked source lets either the command's own token or a newer submit cancel this
        // request; it is disposed when the method exits, after the finally block runs.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Publish this request as the in-flight one so the next submit can cancel it.
        Interlocked.Exchange(ref _inflight, cts);

        try
        {
            string installId = await _installIds.GetOrCreateAsync(cts.Token).ConfigureAwait(true);
            string deviceName = Environment.MachineName;

            PairResult result = await _api.PairAsync(normalized, installId, deviceName, cts.Token)
                .ConfigureAwait(true);

            switch (result)
            {
                case PairResult.Ok ok:
                {
                    var info = new DeviceTokenInfo(
                        DeviceId: ok.Response.Device.Id,
                        CompanyId: ok.Response.Device.CompanyId,
                        DeviceName: ok.Response.Device.DeviceName,
                        Token: ok.Response.Token,
                        PairedAt: _time.GetUtcNow());
                    // The token is saved before the state turns Success, so a failed save lands in
                    // the general catch as an error and the event never fires.
                    await _tokenStore.SaveAsync(info, cts.Token).ConfigureAwait(true);
                    SuccessMessage = $"Connected to {info.DeviceName}";
                    State = PairingState.Success;
                    // Raised after State is Success, so handlers see the finished state.
                    PairingSucceeded?.Invoke(this, info);
                    break;
                }

                case PairResult.InvalidOrExpired:
                    ErrorMessage = "Invalid or expired code. Generate a new one in the dashboard.";
                    State = PairingState.Error;
                    break;

                case PairResult.RateLimited rl:
                    // Rounds the wait down to whole seconds but never shows less than 1, so a 0.4
                    // s Retry-After reads as 1 second.
                    ErrorMessage = rl.RetryAfter is { } retry
                        ? $"Too many attempts. Try again in {Math.Max(1, (int)retry.TotalSeconds)} seconds."
                        : "Too many attempts. Try again in a moment.";
                    State = PairingState.Error;
                    break;

                case PairResult.ServerError s:
                    ErrorMessage = $"SysaVan service error ({s.StatusCode}). Please try again.";
                    State = PairingState.Error;
                    break;

                case PairResult.NetworkError n:
                    // Booth-side cause: the pair needs this PC to reach the
                    // service. Name the likely cause instead of a generic
                    // "something went wrong" where the laptop's internet is
                    // the realistic failure.
                    ErrorMessage = n.Kind switch
                    {
                        NetworkErrorKind.NoInternet =>
                            "Can't reach SysaVan. Check the booth's internet connection.",
                        NetworkErrorKind.Timeout =>
                            "Request timed out. Check the booth's internet connection.",
                        _ => "Network error. Check the booth's internet connection.",
                    };
                    State = PairingState.Error;
                    break;

                default:
                    ErrorMessage = "Unexpected error.";
                    State = PairingState.Error;
                    break;
            }
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // Cancelled by a newer request — leave state alone.
        }
        catch (Exception exc)
        {
            _log.LogError(exc, "Pair submit threw");
            ErrorMessage = "Unexpected error. Please try again.";
            State = PairingState.Error;
        }
        finally
        {
            // Only null _inflight if no newer request has taken the slot and
            // registered its CTS (which its own finally will then dispose).
            // An unconditional store would null the newer CTS and leave that
            // request uncancellable.
            if (ReferenceEquals(_inflight, cts))
            {
                Interlocked.Exchange(ref _inflight, null);
            }
        }
    }

    /// <summary>
    /// Success also blocks submit, so a paired PC cannot send a second pair while the window
    /// closes.
    /// </summary>
    private bool CanSubmit() =>
        State != PairingState.Validating &&
        State != PairingState.Success &&
        NormalizeCode(Code).Length == PairingCodeLength;

    [RelayCommand]
    private void OpenDashboard() => _urlOpener.Open(_dashboardUrl);

    [RelayCommand]
    private void ClearError()
    {
        // Only clears an error; Validating and Success are left untouched.
        if (State == PairingState.Error)
        {
            State = PairingState.Default;
            ErrorMessage = string.Empty;
        }
    }

    /// <summary>
    /// Revocation UX: sets the fixed "device revoked" copy and lands on the
    /// Error state with the field primed to retry. Window-swap/reveal is the
    /// caller's job.
    /// </summary>
    public void ShowRevocationBanner()
    {
        ErrorMessage = RevocationBannerCopy;
        State = PairingState.Error;
    }
}
