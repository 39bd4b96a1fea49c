/*
 * Code-behind that only loads the overlay's markup through InitializeComponent.
 */
using System.Windows.Controls;

namespace SysaVan.Booth.Views.Controls;

public partial class PastEventPhotosOverlay : UserControl
{
    public PastEventPhotosOverlay()
    {
        InitializeComponent();
    }
}
