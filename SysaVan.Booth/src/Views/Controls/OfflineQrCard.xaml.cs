/*
 * Card that presents a QR image with a title, an icon, a label/value caption and a download
 * command. These are registered as dependency properties so a parent view can bind them. The
 * code-behind holds no logic beyond registering them and loading the markup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using MaterialDesignThemes.Wpf;

namespace SysaVan.Booth.Views.Controls;

public partial class OfflineQrCard : UserControl
{
    /// <summary>
    /// The string properties default to an empty string rather than null, so the card starts with
    /// blank text instead of null values.
    /// </summary>
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(OfflineQrCard),
            new PropertyMetadata(string.Empty));

    /// <summary>
    /// Defaults to the Qrcode glyph of the Material Design icon set when no icon is bound.
    /// </summary>
    public static readonly DependencyProperty IconKindProperty =
        DependencyProperty.Register(nameof(IconKind), typeof(PackIconKind), typeof(OfflineQrCard),
            new PropertyMetadata(PackIconKind.Qrcode));

    /// <summary>
    /// Typed as BitmapImage, so WPF rejects other ImageSource kinds when one is set. Left unset, it
    /// is null.
    /// </summary>
    public static readonly DependencyProperty QrImageProperty =
        DependencyProperty.Register(nameof(QrImage), typeof(BitmapImage), typeof(OfflineQrCard),
            new PropertyMetadata(default));

    public static readonly DependencyProperty CaptionLabelProperty =
        DependencyProperty.Register(nameof(CaptionLabel), typeof(string), typeof(OfflineQrCard),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty CaptionValueProperty =
        DependencyProperty.Register(nameof(CaptionValue), typeof(string), typeof(OfflineQrCard),
            new PropertyMetadata(string.Empty));

    /// <summary>
    /// Null until a parent supplies one. The code-behind never invokes it itself, leaving that to
    /// whatever the markup binds it to.
    /// </summary>
    public static readonly DependencyProperty DownloadCommandProperty =
        DependencyProperty.Register(nameof(DownloadCommand), typeof(ICommand), typeof(OfflineQrCard),
            new PropertyMetadata(default));

    public OfflineQrCard()
    {
        InitializeComponent();
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public PackIconKind IconKind
    {
        get => (PackIconKind)GetValue(IconKindProperty);
        set => SetValue(IconKindProperty, value);
    }

    public BitmapImage QrImage
    {
        get => (BitmapImage)GetValue(QrImageProperty);
        set => SetValue(QrImageProperty, value);
    }

    public string CaptionLabel
    {
        get => (string)GetValue(CaptionLabelProperty);
        set => SetValue(CaptionLabelProperty, value);
    }

    public string CaptionValue
    {
        get => (string)GetValue(CaptionValueProperty);
        set => SetValue(CaptionValueProperty, value);
    }

    public ICommand DownloadCommand
    {
        get => (ICommand)GetValue(DownloadCommandProperty);
        set => SetValue(DownloadCommandProperty, value);
    }
}
