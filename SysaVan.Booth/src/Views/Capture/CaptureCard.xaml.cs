using System;
using System.ComponentModel;

using SysaVan.Booth.ViewModels.Capture;

using System.Windows;
using System.Windows.Controls;

using Microsoft.Extensions.DependencyInjection;

namespace SysaVan.Booth.Views.Capture
{
    // Resolves its own view model from the app's services.
    public partial class CaptureCard : UserControl
    {
        public CaptureCard()
        {
            InitializeComponent();

            if (DesignerProperties.GetIsInDesignMode(this))
            {
                return;
            }

            // Outside the running App, for example in tests, the card gets no data context.
            if (Application.Current is not App app)
            {
                return;
            }

            try
            {
                DataContext = app.Services.GetRequiredService<CaptureCardViewModel>();
            }
            catch (InvalidOperationException)
            {
                // The view model is not registered, so the card stays without one.
            }
        }
    }
}
