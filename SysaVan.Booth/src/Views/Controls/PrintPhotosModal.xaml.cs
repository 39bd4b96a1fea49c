/*
 * Lays out the tile grid: each time the grid host resizes, the code works out how many fixed-size
 * tiles fit across, passes that count to the PrintPhotosViewModel through SetColumns, and
 * left-pads the grid so it sits centered.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using SysaVan.Booth.ViewModels;

namespace SysaVan.Booth.Views.Controls;

public partial class PrintPhotosModal : UserControl
{
    private void OnGridHostSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (DataContext is PrintPhotosViewModel vm)
        {
            // Recalculate how many tiles fit in the available width, pass it to the VM and center the grid
            if (e.NewSize.Width > 0)
            {
                var columnWidth = TileWidth + TileMargin.Left + TileMargin.Right;
                var availableWidth = e.NewSize.Width - ScrollBarAllowance;

                // Example: an 800-wide host leaves 782 after the scroll bar allowance; each column
                // takes 176 + 6 + 6 = 188, so 782 / 188 floors to 4 columns.
                var columns = (int)Math.Floor(availableWidth / columnWidth);
                columns = Math.Max(1, columns);
                vm.SetColumns(columns);

                // Continuing the example, 4 columns use 752, leaving 30, so the left margin is 15;
                // a host narrower than one column gives a negative leftover, clamped to 0.
                var gridWidth = columns * columnWidth;
                var leftover = availableWidth - gridWidth;
                PhotoGrid.Margin = new Thickness(Math.Max(0, leftover / 2), 0, 0, 0);
            }
        }
    }

    public PrintPhotosModal()
    {
        InitializeComponent();
    }

    public const double TileWidth = 176;
    public const double TileHeight = 168;
    private const double ScrollBarAllowance = 18;
    public static readonly Thickness TileMargin = new Thickness(6);
}
