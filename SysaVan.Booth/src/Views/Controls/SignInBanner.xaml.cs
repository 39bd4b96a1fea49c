using System.Windows;
using System.Windows.Controls;

namespace SysaVan.Booth.Views.Controls;

/// <summary>
/// Visual tree for the global sign-in banner. The only code-behind sets the
/// banner's message text.
/// </summary>
public partial class SignInBanner : UserControl
{
    public SignInBanner()
    {
        InitializeComponent();
        // The message is fixed here in code, not bound, so changing it means changing this line.
        BannerText.Text = "SysaVan can't sign in to your account. Uploads are paused.";
    }
}
