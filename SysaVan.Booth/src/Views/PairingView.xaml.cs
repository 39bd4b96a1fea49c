/*
 * Keeps focus in the Otp control of the pairing view. Focus moves to its first empty box when the
 * view loads, and again each time the view model's Code becomes null or empty. Embedded is a bool
 * dependency property, false by default, available to bindings.
 */
using System.Windows;
using System.Windows.Controls;
using SysaVan.Booth.ViewModels;
using SysaVan.Booth.Views.Controls;

namespace SysaVan.Booth.Views;

public partial class PairingView : UserControl
{
    public PairingView()
    {
        InitializeComponent();

        Loaded += OnLoaded;
        // Each PairingViewModel set as DataContext gets its own PropertyChanged handler.
        DataContextChanged += OnDataContextChanged;
    }

    public static readonly DependencyProperty EmbeddedProperty =
        DependencyProperty.Register(nameof(Embedded), typeof(bool), typeof(PairingView),
            new PropertyMetadata(false));

    public bool Embedded
    {
        get => (bool)GetValue(EmbeddedProperty);
        set => SetValue(EmbeddedProperty, value);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // If Otp is null, nothing happens.
        Otp?.FocusFirstEmpty();
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is PairingViewModel vm)
        {
            vm.PropertyChanged += (_, args) =>
            {
                // Only a cleared Code moves focus back; other property changes and non-empty codes
                // are ignored.
                if (args.PropertyName == nameof(SysaVan.Booth.ViewModels.PairingViewModel.Code) && string.IsNullOrEmpty(vm.Code))
                {
                    Otp?.FocusFirstEmpty();
                }
            };
        }
    }
}
