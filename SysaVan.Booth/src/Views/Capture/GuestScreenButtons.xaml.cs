using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using SysaVan.Booth.ViewModels.Capture;

namespace SysaVan.Booth.Views.Capture;

// Resolves its own view model from the app's services, as the capture card does.
public partial class GuestScreenButtons : UserControl
{
    public GuestScreenButtons()
    {
        InitializeComponent();
        if (DesignerProperties.GetIsInDesignMode(this) || Application.Current is not App app) return;
        DataContext = app.Services.GetService<GuestScreenButtonViewModel>();
    }
}
