/*
 * Loads the offline active dashboard's XAML and has no other logic.
 */
using System.Windows.Controls;

namespace SysaVan.Booth.Views;

public partial class OfflineActiveDashboardView : UserControl
{
    public OfflineActiveDashboardView()
    {
        InitializeComponent();
    }
}
