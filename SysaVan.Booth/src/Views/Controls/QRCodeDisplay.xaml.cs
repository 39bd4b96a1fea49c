/*
 * Exposes the state of a QR code panel as bindable dependency properties: two URLs with their QR
 * images, an address string, four commands, two copied flags and a live-gallery switch. The class
 * has no logic beyond registering these properties and loading its markup. Every value comes from
 * the host through bindings or setters, and nothing here derives one value from another. The QR
 * images are not generated from the URLs here, so the host must supply both, and the copied flags
 * stay as the host last set them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace SysaVan.Booth.Views.Controls;

/// <summary>
/// QR Code display control for showing gallery links and wireless sharing URLs
/// </summary>
public partial class QRCodeDisplay : UserControl
{
    /// <summary>
    /// Defaults to an empty string, so readers get "" rather than null until the host sets it. The
    /// sharing-station URL below does the same.
    /// </summary>
    public static readonly DependencyProperty GalleryUrlProperty =
        DependencyProperty.Register(nameof(GalleryUrl), typeof(string), typeof(QRCodeDisplay),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty SharingStationUrlProperty =
        DependencyProperty.Register(nameof(SharingStationUrl), typeof(string), typeof(QRCodeDisplay),
            new PropertyMetadata(string.Empty));

    /// <summary>
    /// Unlike the two URLs, this string defaults to null, so any reader of IpadAddress must allow
    /// for null as well as empty.
    /// </summary>
    public static readonly DependencyProperty IpadAddressProperty =
        DependencyProperty.Register(nameof(IpadAddress), typeof(string), typeof(QRCodeDisplay),
            new PropertyMetadata(null));

    /// <summary>
    /// Holds a ready-made image that nothing in this class builds from GalleryUrl, so the two can
    /// disagree if the host updates only one.
    /// </summary>
    public static readonly DependencyProperty GalleryQrCodeProperty =
        DependencyProperty.Register(nameof(GalleryQrCode), typeof(BitmapImage), typeof(QRCodeDisplay),
            new PropertyMetadata(null));

    public static readonly DependencyProperty SharingStationQrCodeProperty =
        DependencyProperty.Register(nameof(SharingStationQrCode), typeof(BitmapImage), typeof(QRCodeDisplay),
            new PropertyMetadata(null));

    /// <summary>
    /// The four command slots default to null and are never invoked from this class. They only
    /// carry the host's commands to the control's markup.
    /// </summary>
    public static readonly DependencyProperty CopyGalleryUrlCommandProperty =
        DependencyProperty.Register(nameof(CopyGalleryUrlCommand), typeof(ICommand), typeof(QRCodeDisplay),
            new PropertyMetadata(null));

    public static readonly DependencyProperty CopySharingStationUrlCommandProperty =
        DependencyProperty.Register(nameof(CopySharingStationUrlCommand), typeof(ICommand), typeof(QRCodeDisplay),
            new PropertyMetadata(null));

    public static readonly DependencyProperty DownloadQrCommandProperty =
        DependencyProperty.Register(nameof(DownloadQrCommand), typeof(ICommand), typeof(QRCodeDisplay),
            new PropertyMetadata(null));

    public static readonly DependencyProperty DownloadSharingStationQrCommandProperty =
        DependencyProperty.Register(nameof(DownloadSharingStationQrCommand), typeof(ICommand), 
            typeof(QRCodeDisplay), new PropertyMetadata(null));
            
    /// <summary>
    /// Both copied flags start false and nothing here resets them, so whoever sets one to true must
    /// also clear it.
    /// </summary>
    public static readonly DependencyProperty GalleryUrlCopiedProperty =
        DependencyProperty.Register(nameof(GalleryUrlCopied), typeof(bool), typeof(QRCodeDisplay),
            new PropertyMetadata(false));

    public static readonly DependencyProperty SharingStationUrlCopiedProperty =
        DependencyProperty.Register(nameof(SharingStationUrlCopied), typeof(bool), typeof(QRCodeDisplay),
            new PropertyMetadata(false));

    /// <summary>
    /// Whether the live gallery is enabled
    /// </summary>
    public static readonly DependencyProperty LiveGalleryEnabledProperty =
        DependencyProperty.Register(nameof(LiveGalleryEnabled), typeof(bool), typeof(QRCodeDisplay),
            new PropertyMetadata(true));

    /// <summary>
    /// Defaults to true, so the gallery counts as enabled unless the host turns it off.
    /// </summary>
    public bool LiveGalleryEnabled
    {
        // WPF bindings, styles and animations read and write the dependency property directly and
        // skip these CLR wrappers. Each wrapper must therefore stay a plain GetValue/SetValue
        // pair, because logic added here would run only for code-side access.
        get => (bool)GetValue(LiveGalleryEnabledProperty);
        set => SetValue(LiveGalleryEnabledProperty, value);
    }

    public bool GalleryUrlCopied
    {
        get => (bool)GetValue(GalleryUrlCopiedProperty);
        set => SetValue(GalleryUrlCopiedProperty, value);
    }

    public bool SharingStationUrlCopied
    {
        get => (bool)GetValue(SharingStationUrlCopiedProperty);
        set => SetValue(SharingStationUrlCopiedProperty, value);
    }

    public string GalleryUrl
    {
        get => (string)GetValue(GalleryUrlProperty);
        set => SetValue(GalleryUrlProperty, value);
    }

    public string SharingStationUrl
    {
        get => (string)GetValue(SharingStationUrlProperty);
        set => SetValue(SharingStationUrlProperty, value);
    }

    public string IpadAddress
    {
        get => (string)GetValue(IpadAddressProperty);
        set => SetValue(IpadAddressProperty, value);
    }

    public BitmapImage GalleryQrCode
    {
        get => (BitmapImage)GetValue(GalleryQrCodeProperty);
        set => SetValue(GalleryQrCodeProperty, value);
    }

    public BitmapImage SharingStationQrCode
    {
        get => (BitmapImage)GetValue(SharingStationQrCodeProperty);
        set => SetValue(SharingStationQrCodeProperty, value);
    }

    public ICommand CopyGalleryUrlCommand
    {
        get => (ICommand)GetValue(CopyGalleryUrlCommandProperty);
        set => SetValue(CopyGalleryUrlCommandProperty, value);
    }

    public ICommand CopySharingStationUrlCommand
    {
        get => (ICommand)GetValue(CopySharingStationUrlCommandProperty);
        set => SetValue(CopySharingStationUrlCommandProperty, value);
    }

    public ICommand DownloadQrCommand
    {
        get => (ICommand)GetValue(DownloadQrCommandProperty);
        set => SetValue(DownloadQrCommandProperty, value);
    }

    public ICommand DownloadSharingStationQrCommand
    {
        get => (ICommand)GetValue(DownloadSharingStationQrCommandProperty);
        set => SetValue(DownloadSharingStationQrCommandProperty, value);
    }

    /// <summary>
    /// Only loads the markup; every property already takes its default from its registration.
    /// </summary>
    public QRCodeDisplay()
    {
        InitializeComponent();
    }
}
