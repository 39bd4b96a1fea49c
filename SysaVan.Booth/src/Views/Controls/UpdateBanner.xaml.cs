using System.Windows;
using System.Windows.Controls;

namespace SysaVan.Booth.Views.Controls;

/// <summary>
/// The version-update banner's visual tree. Pure markup; no code-behind logic.
/// </summary>
public partial class UpdateBanner : UserControl
{
    public UpdateBanner()
    {
        // No properties and no logic; everything comes from the markup.
        InitializeComponent();
    }
}
