using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using SysaVan.Booth.ViewModels;
using SysaVan.Booth.ViewModels.Capture;
using SysaVan.Booth.Views.Controls;
using SysaVan.Booth.Services;
using SysaVan.Booth.Services.Updates;

namespace SysaVan.Booth;

public partial class MainWindow : Window
{
    /// <summary>
    /// Null when no trial state was supplied; the banner then never shows and nothing subscribes to
    /// changes.
    /// </summary>
    private readonly ITrialWatermarkState? _trialWatermark;

    public MainWindow(SubscriptionStatusService subscriptionStatus,
                      ITrialWatermarkState? trialWatermark = null,
                      SignInStatusService? signInStatus = null,
                      UpdateNotice? updateNotice = null,
                      BoothHealthBannerViewModel? healthBanner = null)
    {
        InitializeComponent();
        // Each notice is optional, so the shell still builds without an update source.
        if (updateNotice is not null)
        {
            TitleBar.AttachUpdates(updateNotice);
        }
        // Without a notice or a health line the strip's bindings fall back to collapsed.
        ShellUpdateBanner.DataContext = updateNotice;
        HealthLine.DataContext = healthBanner;
        if (signInStatus is not null)
        {
            // The sign-in banner is a fixed header bar above the routed
            // content, bound to the shell-level SignInStatusService, so it
            // shows/hides globally on every page.
            ShellSignInBanner.DataContext = signInStatus;
        }
        else
        {
            // Without a status service there is nothing to bind, so the bar is removed from layout
            // entirely.
            ShellSignInBanner.Visibility = Visibility.Collapsed;
        }
        ShellSubscriptionBanner.DataContext = subscriptionStatus;

        _trialWatermark = trialWatermark;
        if (_trialWatermark is not null)
        {
            // Set once now so the banner is right before the first change arrives.
            UpdateTrialBanner();
            // Changed may be raised off the UI thread, so the update is marshalled through the
            // dispatcher.
            _trialWatermark.Changed += (_, _) => Dispatcher.BeginInvoke(UpdateTrialBanner);
        }
    }

    private void UpdateTrialBanner() =>
        TrialWatermarkBanner.Visibility = _trialWatermark?.IsOn is true ? Visibility.Visible : Visibility.Collapsed;

    // Opt this window's frame into Windows 11's rounded corners and a
    // navy border. Set per window, so other windows of the app are untouched.
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);

        // The handle exists only from here on, which is why this runs in OnSourceInitialized and
        // not the constructor.
        var handle = new WindowInteropHelper(this).Handle;
        var preference = NativeMethods.DWMWCP_ROUND;
        // The HRESULT is ignored: on systems without these attributes the call fails and the frame
        // keeps its default look.
        NativeMethods.DwmSetWindowAttribute(
            handle, NativeMethods.DWMWA_WINDOW_CORNER_PREFERENCE, ref preference, sizeof(int));

        // COLORREF (0x00BBGGRR) for the navy #0F0C24.
        var edgeColor = 0x00240C0F;
        NativeMethods.DwmSetWindowAttribute(
            handle, NativeMethods.DWMWA_BORDER_COLOR, ref edgeColor, sizeof(int));
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Closing goes through the view model so it can confirm or clean up; once IsQuitting is
        // set the second close passes through.
        if (DataContext is MainWindowViewModel vm && !vm.IsQuitting)
        {
            e.Cancel = true;
            // RequestQuit is expected to close the window again after setting IsQuitting, or the
            // window stays open.
            vm.RequestQuit();
            return;
        }
        base.OnClosing(e);
    }

    /// <summary>
    /// DWM window attributes for the window frame (dwmapi.h).
    /// </summary>
    private static class NativeMethods
    {
        internal const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
        internal const int DWMWA_BORDER_COLOR = 34;
        internal const int DWMWCP_ROUND = 2;

        [DllImport("dwmapi.dll")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern int DwmSetWindowAttribute(
            IntPtr hwnd, int attribute, ref int value, int size);
    }
}
