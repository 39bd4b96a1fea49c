using System.Windows.Controls;

namespace SysaVan.Booth.Views;

public partial class SetupGuideView : UserControl
{
    /// <summary>
    /// Code-behind only loads the XAML.
    /// </summary>
    public SetupGuideView()
    {
        InitializeComponent();
    }
}
