/*
 * Code-behind for a view that only builds its XAML-defined content.
 */
using System.Windows.Controls;

namespace SysaVan.Booth.Views;

public partial class LoadingView : UserControl
{
    public LoadingView()
    {
        InitializeComponent();
    }
}
