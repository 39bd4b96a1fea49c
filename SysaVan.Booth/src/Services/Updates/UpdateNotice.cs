using System;
using System.Text;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SysaVan.Booth.Services.EventSession;

namespace SysaVan.Booth.Services.Updates;

/// <summary>
/// The booth's memory of the last update check, and what the Settings card
/// shows of it.
/// </summary>
/// <remarks>
/// Deliberately not a popup: the booth is unattended, and a dialog waiting for
/// nobody serves nobody. A slim strip says what it has and goes away on
/// "Later". Nothing here installs anything.
/// </remarks>
public sealed partial class UpdateNotice : ObservableObject
{
    internal const string StableDownloadUrl = "https://sysavan.example/download/windows";

    internal const string BetaDownloadUrl = "https://downloads.sysavan.example/windows/beta/SysaVanSetup.exe";

    internal const string EventRunningLine =
        "An event is running. Stop the event before you install, because installing closes SysaVan.";

    internal const string InstallLine =
        "Installing closes SysaVan for about a minute. Your events, settings and photos waiting to upload stay put.";

    private readonly IEventSessionService _eventSession;
    private readonly IConfirmationDialogService _dialog;
    private readonly IExternalUrlOpener _urls;
    private readonly Func<Action, Task> _uiInvoke;
    private readonly string _currentVersion;
    private UpdateOffer? _offer;
    private string? _dismissedVersion;

    [ObservableProperty] private bool _isAvailable;

    [ObservableProperty] private bool _isStripVisible;

    [ObservableProperty]
    private string _headline = "";

    public UpdateNotice(IEventSessionService eventSession, IConfirmationDialogService dialog, IExternalUrlOpener urls)
        : this(eventSession, dialog, urls,
            BuildDispatcherInvoker(System.Windows.Application.Current?.Dispatcher
                ?? System.Windows.Threading.Dispatcher.CurrentDispatcher),
            AppVersion.Current)
    {
    }

    internal UpdateNotice(IEventSessionService eventSession, IConfirmationDialogService dialog,
        IExternalUrlOpener urls, Func<Action, Task> uiInvoke, string currentVersion)
    {
        _eventSession = eventSession;
        _dialog = dialog;
        _urls = urls;
        _uiInvoke = uiInvoke;
        // The parsed form is shown when possible, so the details text and the offer's version are
        // formatted the same way. Otherwise the raw text is shown.
        _currentVersion = ReleaseVersion.TryParse(currentVersion, out var parsed) ? parsed.ToString() : currentVersion;
    }

    /// <summary>Called by the check service, from any thread, when a newer version is out.</summary>
    public void Show(UpdateOffer offer) => _uiInvoke(() =>
    {
        _offer = offer;
        Refresh();
    });

    [RelayCommand]
    private void ShowDetails()
    {
        if (_offer is null)
        {
            return;
        }
        // The strip's own action: one tap both asks and says what will happen.
        if (_dialog.OfferUpdate("SysaVan " + _offer.Version + " is ready", DetailsText()))
        {
            Download();
        }
    }

    [RelayCommand]
    private void Download()
    {
        if (_offer is not null)
        {
            // A beta offer links straight to the beta installer, and a stable one to the download
            // page.
            _urls.Open(_offer.FromBeta ? BetaDownloadUrl : StableDownloadUrl);
        }
    }

    [RelayCommand]
    private void Later()
    {
        // The version is remembered, not a flag, so a later newer offer shows the strip again,
        // while the same version stays hidden.
        _dismissedVersion = _offer?.Version;
        Refresh();
    }

    /// <remarks>
    /// What the operator reads before installing: the release's own notes, the
    /// event warning when one is running, then the promise that the booth comes
    /// right back.
    /// </remarks>
    internal string DetailsText()
    {
        var sb = new StringBuilder();
        sb.Append("You have ").Append(_currentVersion).Append('.');
        var notes = _offer?.Notes;
        if (notes is { Count: > 0 })
        {
            sb.Append("\n\nWhat's new:");
            foreach (var note in _offer!.Notes)
            {
                sb.Append("\n• ").Append(note);
            }
        }
        // The state is read each time the text is built, so an event started or stopped after the
        // offer arrived is still reflected.
        if (IsEventRunning)
        {
            sb.Append("\n\n").Append(EventRunningLine);
        }
        sb.Append("\n\n").Append(InstallLine);
        return sb.ToString();
    }

    /// <remarks>Session state only, never the database.</remarks>
    private bool IsEventRunning => !string.IsNullOrEmpty(_eventSession.CurrentEventId);

    private void Refresh()
    {
        IsAvailable = _offer is not null;
        Headline = _offer is null ? "" : "SysaVan " + _offer.Version + " is ready.";
        // IsAvailable stays true after Later, so the Settings card still shows the offer once the
        // strip is hidden.
        IsStripVisible = _offer is not null && _offer.Version != _dismissedVersion;
    }

    private static Func<Action, Task> BuildDispatcherInvoker(System.Windows.Threading.Dispatcher dispatcher)
    {
        return action =>
        {
            // On the UI thread the action runs right away, so Show from the UI thread has already
            // applied when it returns.
            if (dispatcher.CheckAccess())
            {
                action();
                return Task.CompletedTask;
            }
            return dispatcher.InvokeAsync(action).Task;
        };
    }
}
