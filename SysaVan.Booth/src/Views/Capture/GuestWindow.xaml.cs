using System.Windows;
using System.Windows.Input;
using SysaVan.Booth.ViewModels.Capture;

namespace SysaVan.Booth.Views.Capture;

/// <summary>The kiosk window: the studio screen, the sheets and notices over it, Camera Check over all.</summary>
public partial class GuestWindow : Window
{
    public GuestWindow()
    {
        InitializeComponent();
    }

    private void OnStaffCornerUp(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        (DataContext as GuestScreenViewModel)?.StaffCornerTap();
    }
}
