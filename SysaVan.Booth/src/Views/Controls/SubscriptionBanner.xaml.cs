using System.Windows;
using System.Windows.Controls;

namespace SysaVan.Booth.Views.Controls;

/// <summary>
/// Visual tree for the global subscription banner — the visual twin of SignInBanner,
/// with subscription copy. The only code-behind sets the banner's message text.
/// </summary>
public partial class SubscriptionBanner : UserControl
{
    public SubscriptionBanner()
    {
        InitializeComponent();
        // Fixed text set in code, as in SignInBanner; it tells users that photos stay queued until
        // billing is restored.
        BannerText.Text = "Subscription problem. Your account admin needs to restore billing from cloud.example before this booth can upload or share. Photos taken now are queued safely and will upload automatically once billing is restored.";
    }
}
