/*
 * Declares the dashboard's bindable state as partial properties whose bodies the CommunityToolkit
 * source generator supplies, so a changed value raises PropertyChanged for the view. The state
 * covers printer choice, upload speed, connection testing, gallery and sharing links with their QR
 * images, network flags, notices and queue tiles. Some properties also announce a change to a
 * named companion property, so bindings on that companion refresh without hand-written
 * notification code.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using SysaVan.Booth.Services;

namespace SysaVan.Booth.ViewModels;

public sealed partial class ActiveEventDashboardViewModel : ObservableObject, IDisposable
{
    [ObservableProperty]
    public partial string PrintCardFooter { get; set; } = string.Empty;

    /// <summary>
    /// Setting or clearing the row also raises a change for HasSelectedPrinter; null stands for no
    /// printer chosen.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedPrinter))]
    public partial PrintPrinterRowViewModel? SelectedPrinterRow { get; set; }
    [ObservableProperty]
    public partial bool HasPrinterRows { get; set; }

    [ObservableProperty]
    public partial double UploadSpeedMbps { get; set; }

    /// <summary>
    /// Held as text beside the numeric UploadSpeedMbps, and the two are assigned separately; the
    /// default "0.00" shows two decimals before any measurement arrives.
    /// </summary>
    [ObservableProperty]
    public partial string UploadSpeedMbpsDisplay { get; set; } = "0.00";

    [ObservableProperty]
    public partial string UploadSpeedSubtext { get; set; } = "Live Mbps (last 10s window).";

    [ObservableProperty]
    public partial string ConnectionTestStatus { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool IsTestingConnection { get; set; }

    [ObservableProperty]
    public partial bool LastConnectionTestFailed { get; set; }

    [ObservableProperty]
    public partial bool IsMoreOpen { get; set; }
    [ObservableProperty]
    public partial string GalleryUrl { get; set; } = string.Empty;
    [ObservableProperty]
    public partial string SharingStationUrl { get; set; } = string.Empty;
    [ObservableProperty]
    public partial BitmapImage? GalleryQrCode { get; set; }
    [ObservableProperty]
    public partial BitmapImage? SharingStationQrCode { get; set; }
    [ObservableProperty]
    public partial bool IsLapsed { get; set; }
    [ObservableProperty]
    public partial bool IsOffline { get; set; }
    [ObservableProperty]
    public partial bool IsNetworkPublic { get; set; }
    /// <summary>
    /// Each change, including back to null, also notifies HasOperationError.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasOperationError))]
    public partial string? OperationErrorMessage { get; set; }
    /// <summary>
    /// A change also notifies HasStartNotice.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStartNotice))]
    public partial string? StartNotice { get; set; }
    /// <summary>
    /// A change also notifies HasRefreshNotice.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasRefreshNotice))]
    public partial string RefreshNotice { get; set; }
    [ObservableProperty]
    public partial bool IsWatchFolderMissing { get; set; }
    [ObservableProperty]
    public partial bool GalleryUrlCopied { get; set; }
    [ObservableProperty]
    public partial bool SharingStationUrlCopied { get; set; }
    /// <summary>
    /// Each tile starts as a fresh instance, so bindings to tile members find an object from the
    /// first render.
    /// </summary>
    [ObservableProperty]
    public partial QueueTileState UploadsTile { get; set; } = new();
    [ObservableProperty]
    public partial QueueTileState SharingTile { get; set; } = new();
    [ObservableProperty]
    public partial QueueTileState AiTile { get; set; } = new();
    [ObservableProperty]
    public partial int ShareSentCount { get; set; }
    [ObservableProperty]
    public partial int UploadsDoneCount { get; set; }
    [ObservableProperty]
    public partial string QueuesFooter { get; set; } = "Queue totals";
    [ObservableProperty]
    public partial bool IsQueuesOpen { get; set; }
    /// <summary>
    /// One value drives three tab flags: a change raises notifications for IsUploadsTab,
    /// IsSharingTab and IsAiTab together, and the Uploads tab is selected at start.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsUploadsTab))]
    [NotifyPropertyChangedFor(nameof(IsSharingTab))]
    [NotifyPropertyChangedFor(nameof(IsAiTab))]
    public partial QueuesTab QueuesTab { get; set; } = QueuesTab.Uploads;
    /// <summary>
    /// Starts true, so the booth card shows until something sets it false.
    /// </summary>
    [ObservableProperty]
    public partial bool ShowsBoothCard { get; set; } = true;
}
