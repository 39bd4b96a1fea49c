/*
 * Loads the banner's XAML and exposes Compact as a dependency property, false by default, so
 * markup can bind or style on it.
 */
using System.Windows;
using System.Windows.Controls;

namespace SysaVan.Booth.Views.Controls;

/// <summary>
/// "Public network" warning banner.
/// <see cref="Compact"/> selects the compact form.
/// </summary>
public partial class PublicNetworkWarning : UserControl
{
    /// <summary>
    /// Plain PropertyMetadata without a callback, so a change to Compact runs no code here.
    /// </summary>
    public static readonly DependencyProperty CompactProperty =
        DependencyProperty.Register(nameof(Compact), typeof(bool), typeof(PublicNetworkWarning),
            new PropertyMetadata(false));

    public bool Compact
    {
        get => (bool)GetValue(CompactProperty);
        set => SetValue(CompactProperty, value);
    }

    public PublicNetworkWarning()
    {
        InitializeComponent();
    }
}
