/*
 * Code-behind for an overlay control that only loads its XAML content.
 */
using System.Windows.Controls;

namespace SysaVan.Booth.Views.Controls;

public partial class NewDesignOverlay : UserControl
{
    public NewDesignOverlay()
    {
        InitializeComponent();
    }
}
