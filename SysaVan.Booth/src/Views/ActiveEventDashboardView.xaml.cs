using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using SysaVan.Booth.ViewModels;
using SysaVan.Booth.ViewModels.Capture;
using SysaVan.Booth.Views.Capture;

namespace SysaVan.Booth.Views;

public partial class ActiveEventDashboardView : UserControl
{
    // Offsets of the More popup from the More button.
    private const double MorePopupSideGutter = 24;
    private const double MorePopupTopGutter = 6;

        // Below this height the latest photos list hides.
        internal const double LatestRowMinHeight = 80;

        // Height needed for two rows of latest photos.
        internal const double LatestTwoRowsMinHeight = LatestRowMinHeight * 2 + 32;

        // Printer row heights, picture sizes and padding: full while every row
        // fits, short otherwise.
        private const double PrinterRowFull = 124;
        private const double PrinterRowShort = 80;
        private const double PrinterPictureFull = 88;
        private const double PrinterPictureShort = 52;
        private static readonly Thickness _printerRowPaddingFull = new(12);
        private static readonly Thickness _printerRowPaddingShort = new(12, 8, 12, 8);

        // What the Up-next strip takes out of the printers row, and the gap between rows.
        private const double UpNextPicturesHeight = 60;
        private const double RowGap = 10;

    // Kept so the host window's Escape handling can be torn down with the control.
    private Window? _hostWindow;

    // The view model whose printing lists are attached, so a swap detaches cleanly.
    private ActiveEventDashboardViewModel? _printingVm;

        // Whether the Up-next strip is hidden to make room for printer rows.
        private bool _upNextPicturesHidden;

    public ActiveEventDashboardView()
    {
        InitializeComponent();
        MorePopup.CustomPopupPlacementCallback = PlaceMorePopup;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;

        // Reattach the printing lists when the DataContext is swapped in place.
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Always detach from the old view model first so its collections stop calling into this
        // view.
        DetachPrintingLists();
        // While unloaded, OnLoaded does the attach, so attaching here too would double-subscribe.
        if (IsLoaded)
        {
            AttachPrintingLists();
        }
    }

    private void AttachPrintingLists()
    {
        // Detaching first keeps Attach idempotent when Loaded and a DataContext change both call
        // it.
        DetachPrintingLists();
        _printingVm = DataContext as ActiveEventDashboardViewModel;
        if (_printingVm is not null)
        {
            _printingVm.PrintPrinterRows.CollectionChanged += OnPrintingRowsChanged;
            _printingVm.PrintUpNext.CollectionChanged += OnPrintingRowsChanged;
        }

        FitPrintingCard();
    }

    private void DetachPrintingLists()
    {
        if (_printingVm is not null)
        {
            _printingVm.PrintPrinterRows.CollectionChanged -= OnPrintingRowsChanged;
            _printingVm.PrintUpNext.CollectionChanged -= OnPrintingRowsChanged;
            _printingVm = null;
        }
    }

    private void OnPrintingRowsChanged(object? sender, NotifyCollectionChangedEventArgs e) =>
        FitPrintingCard();

    private void OnPrinterRowsSizeChanged(object sender, SizeChangedEventArgs e) => FitPrintingCard();

    // Sizes the printer rows so the card doesn't scroll: full rows while
    // every one fits, short rows otherwise, and the Up-next strip hidden when
    // even the short rows don't fit.
    private void FitPrintingCard()
    {
        // Before layout the viewer has no height, and fitting against zero would wrongly pick
        // short rows and hide Up next.
        if (_printingVm is null || PrinterRowsViewer.ActualHeight <= 0)
        {
            return;
        }

        var rows = _printingVm.PrintPrinterRows.Count;
        // Height is reserved for Up next only when it is currently hidden and has items, so the
        // decision accounts for the room it would take back.
        var upNext = _upNextPicturesHidden && _printingVm.PrintUpNext.Count > 0
            ? UpNextPicturesHeight : 0;
        // The half pixel absorbs layout rounding so an exact fit isn't judged as not fitting.
        var rowsHeight = PrinterRowsViewer.ActualHeight - upNext + 0.5;

        // n rows take n row heights minus one trailing gap, e.g. 3 full rows need 3 × 124 − 10 =
        // 362.
        var fitsFull = rows * PrinterRowFull - RowGap <= rowsHeight;
        var fitsShort = rows * PrinterRowShort - RowGap <= rowsHeight;

        PrintingCard.Resources["EventPage.PrinterPictureHeight"] = fitsFull ? PrinterPictureFull : PrinterPictureShort;
        PrintingCard.Resources["EventPage.PrinterRowPadding"] = fitsFull ? _printerRowPaddingFull : _printerRowPaddingShort;

        // Up next hides only when even short rows overflow, e.g. 5 rows need 390 in a 300 high
        // viewer.
        _upNextPicturesHidden = !fitsFull && !fitsShort;
        UpNextPicturesBox.Visibility = _upNextPicturesHidden ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnLatestRowSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Hidden rather than Collapsed keeps the row's space, so its size, and this handler, stays
        // stable.
        LatestPicturesList.Visibility =
            e.NewSize.Height < LatestRowMinHeight ? Visibility.Hidden : Visibility.Visible;
        (DataContext as ActiveEventDashboardViewModel)?.SetLatestTwoRowsFit(
            e.NewSize.Height >= LatestTwoRowsMinHeight);
    }

    // Aligned to the More button's right edge, just below it.
    private CustomPopupPlacement[] PlaceMorePopup(
        Size popupSize, Size targetSize, Point offset)
    {
        // Placement is in physical pixels, so the logical gutters are scaled by the DPI.
        var dpi = VisualTreeHelper.GetDpi(MoreButton);
        // The popup's right edge lands 24 logical units right of the button's right edge, and its
        // top 6 units above the button's bottom.
        var position = new Point(
            targetSize.Width - popupSize.Width + (MorePopupSideGutter * dpi.DpiScaleX),
            targetSize.Height - (MorePopupTopGutter * dpi.DpiScaleY));
        return new[]
        {
            new CustomPopupPlacement(position, PopupPrimaryAxis.Horizontal)
        };
    }

    // A row in the More popup was clicked: close the popup.
    private void OnMoreRowClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is ActiveEventDashboardViewModel vm)
        {
            vm.IsMoreOpen = false;
        }
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _hostWindow = Window.GetWindow(this);
        if (_hostWindow is not null)
        {
            _hostWindow.PreviewKeyDown += OnHostWindowPreviewKeyDown;
        }

        AttachPrintingLists();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_hostWindow is not null)
        {
            _hostWindow.PreviewKeyDown -= OnHostWindowPreviewKeyDown;
            _hostWindow = null;
        }
        DetachPrintingLists();
    }

    private void OnHostWindowPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // The handler is on the host window's PreviewKeyDown, so it sees Escape wherever focus is
        // on the page.
        if (e.Key != Key.Escape || DataContext is not ActiveEventDashboardViewModel vm)
        {
            return;
        }

        // One step per press, topmost layer first. The camera check sits over everything.
        if (CameraCheckLayer.IsVisible)
        {
            // Escape in a combo box collapses its list. Let go of the key there.
            if (IsInOpenComboBox(e.OriginalSource as DependencyObject))
            {
                // Unhandled, so the combo box closes its own list and the camera check stays open.
                return;
            }

            if (CameraCheckLayer.DataContext is CameraCheckViewModel check)
            {
                check.DoneCommand.Execute(null);
                e.Handled = true;
            }
            return;
        }

        // A viewer open over the page closes first.
        if (CloseViewerOnTop(vm))
        {
            e.Handled = true;
            return;
        }

        var escape = WhatEscapeCloses(
            vm.IsMoreOpen, vm.IsPrintingOpen, vm.PendingQueue.IsOpen, e.OriginalSource as DependencyObject, vm.IsBigQrOpen, vm.IsQueuesOpen, vm.IsSpeedTestOpen);
        switch (escape)
        {
            case EscapeCloses.SpeedTest:
                // During a running test Escape cancels it rather than closing, so one press never
                // abandons a test mid-run.
                if (vm.IsSpeedTestTesting)
                {
                    vm.CancelSpeedTestCommand.Execute(null);
                }
                else
                {
                    vm.CloseSpeedTestCommand.Execute(null);
                }
                e.Handled = true;
                break;
            case EscapeCloses.BigQr:
                vm.CloseBigQrCommand.Execute(null);
                e.Handled = true;
                break;
            case EscapeCloses.Queues:
                vm.CloseQueuesCommand.Execute(null);
                e.Handled = true;
                break;
            case EscapeCloses.More:
                vm.IsMoreOpen = false;
                e.Handled = true;
                break;
            case EscapeCloses.Printing:
                // The focused text is pushed to its binding first, since closing would otherwise
                // drop an uncommitted edit.
                CommitTypedText(Keyboard.FocusedElement);
                vm.ClosePrintingCommand.Execute(null);
                e.Handled = true;
                break;
            case EscapeCloses.PendingQueue:
                vm.PendingQueue.CloseCommand.Execute(null);
                e.Handled = true;
                break;
        }
        // Escape with nothing open falls through untouched.
    }

    /// <summary>
    /// Closes the latest video or the print photos viewer, if one is open.
    /// </summary>
    internal static bool CloseViewerOnTop(ActiveEventDashboardViewModel vm)
    {
        ArgumentNullException.ThrowIfNull(vm, nameof(vm));

        if (vm.LatestVideo.IsOpen)
        {
            vm.LatestVideo.CloseCommand.Execute(null);
            return true;
        }
        if (vm.PrintPhotos.Viewer.IsOpen)
        {
            vm.PrintPhotos.Viewer.CloseCommand.Execute(null);
            return true;
        }

        return false;
    }

    /// <summary>
    /// What Escape closes: the topmost open layer, except that a keystroke from
    /// an open combo box on the printing screen only closes the combo's list.
    /// </summary>
    internal static EscapeCloses WhatEscapeCloses(
        bool isMoreOpen, bool isPrintingOpen, bool isPendingQueueOpen, DependencyObject? keySource,
        bool isBigQrOpen = false, bool isQueuesOpen = false, bool isSpeedTestOpen = false)
    {
        // Topmost first, so one Escape at a time works back down the stack.
        if (isSpeedTestOpen)
        {
            return EscapeCloses.SpeedTest;
        }
        if (isBigQrOpen)
        {
            return EscapeCloses.BigQr;
        }
        if (isQueuesOpen)
        {
            return EscapeCloses.Queues;
        }
        if (isMoreOpen)
        {
            return EscapeCloses.More;
        }

        if (isPrintingOpen)
        {
            // Nothing is returned so the combo box gets the key; only its list closes this time.
            return IsInOpenComboBox(keySource) ? EscapeCloses.Nothing : EscapeCloses.Printing;
        }

        // The pending queue is the bottom layer and closes only when nothing above it is open.
        return isPendingQueueOpen ? EscapeCloses.PendingQueue : EscapeCloses.Nothing;
    }

    /// <summary>
    /// Whether the key was pressed inside a ComboBox whose list is open. Checked
    /// through the ancestors and the templated parent, so it holds whether the
    /// originating element is the combo itself or part of its chrome.
    /// </summary>
    internal static bool IsInOpenComboBox(DependencyObject? element)
    {
        for (var node = element; node is not null; node = ParentOf(node))
        {
            if (node is ComboBox { IsDropDownOpen: true })
            {
                return true;
            }

            // Parts of the combo's template, like its toggle, are matched through their
            // TemplatedParent.
            if (node is FrameworkElement { TemplatedParent: ComboBox { IsDropDownOpen: true } })
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Non-visual elements, such as text content, have no visual parent, so the logical tree is
    /// used for them.
    /// </summary>
    private static DependencyObject? ParentOf(DependencyObject node) =>
        (node is Visual ? VisualTreeHelper.GetParent(node) : null)
            ?? LogicalTreeHelper.GetParent(node);

    private void OnPrintingScrimClick(object sender, RoutedEventArgs e) =>
        CommitTypedText(Keyboard.FocusedElement);

    /// <summary>
    /// Writes a focused text box's pending text back to its binding before the
    /// printing screen closes, so a typed value isn't lost.
    /// </summary>
    internal static void CommitTypedText(IInputElement? focused)
    {
        // Only text boxes with a binding on Text are committed; anything else, or null, is left
        // alone.
        if (focused is System.Windows.Controls.TextBox box)
        {
            box.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        }
    }

    /// <summary>The layer an Escape press closes.</summary>
    public enum EscapeCloses
    {
        /// <summary>Nothing of ours is open; the key belongs to the host window.</summary>
        Nothing,
        More,
        Printing,
        PendingQueue,
        BigQr,
        Queues,
        SpeedTest
    }
}
