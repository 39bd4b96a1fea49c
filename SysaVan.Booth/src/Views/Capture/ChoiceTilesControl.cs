using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SysaVan.Booth.Services.Capture.Kiosk;
using SysaVan.Booth.ViewModels.Capture;
using SysaVan.Booth.Views.Capture;

namespace SysaVan.Booth.Views.Capture;

/// <summary>
/// The choice-tiles screen part. One <see cref="ChoiceTile"/> per tile of the box, laid out in a grid
/// whose cell ratio is 1.5 for Look, 1:1 for Mode, and for Print the prints' own ratio when they all
/// agree. Choosing a tile sends it through the host's choose command.
/// </summary>
internal sealed class ChoiceTilesControl : Panel, IDisposable
{
    /// <summary>Width over height of a Look cell.</summary>
    internal const double LookAspect = 1.5;

    /// <summary>Width over height of a Mode cell.</summary>
    internal const double ModeAspect = 1.0;

    /// <summary>Width over height of a Print cell when the prints' ratios disagree.</summary>
    internal const double MixedPrintAspect = 1.0;

    private readonly GuestStepScreen _screen;
    private readonly GuestScreenViewModel? _host;
    private readonly string _box;
    private readonly string _choice;
    private readonly bool _showNames;
    private readonly Brush _main;
    private readonly Brush _text;
    private readonly TilePictures _pictures = new();
    private IReadOnlyList<GuestTile> _shown = [];
    private bool _disposed;

    internal double PictureAspect { get; private set; } = 1.0;

    public ChoiceTilesControl(StudioSmartBoxContext context)
    {
        _screen = context.Screen;
        _host = context.Host;
        _box = context.Element.Id;
        _choice = context.Element.Choice ?? string.Empty;
        _showNames = context.Element.ShowNames;
        _main = SmartText.Brush(context.Colors.Main, 1);
        _text = SmartText.Brush(context.Colors.Text, 1);
        _screen.PropertyChanged += OnScreenChanged;
        Update();
    }

    /// <summary>Whether the tiles show their names under the pictures.</summary>
    internal bool Named { get; private set; }

    /// <summary>The slot's width-over-height ratio as laid out.</summary>
    internal double Aspect => Named ? PictureAspect / 1.2 : PictureAspect;

    /// <summary>The shown tiles as item · label · has-picture · dimmed.</summary>
    internal IReadOnlyList<(string Item, string Label, bool HasPicture, bool Dimmed)> Tiles =>
        [.. Children.OfType<ChoiceTile>().Select(tile =>
            (tile.Tile.Item, tile.Tile.Label, tile.Picture != null, tile.Tile.Dimmed))];

    /// <summary>The tile shown for an item.</summary>
    internal FrameworkElement TileOf(string item) =>
        Children.OfType<ChoiceTile>().Single(tile => tile.Tile.Item == item);

    /// <summary>The picture cache's decode count.</summary>
    internal int Decodes => _pictures.Decodes;

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        // Unhooking stops the screen from keeping this control alive and from rebuilding it after
        // removal.
        _screen.PropertyChanged -= OnScreenChanged;
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Children are measured at the full space; the panel itself asks for no size and takes
        // whatever its parent arranges it to.
        foreach (UIElement child in Children)
        {
            child.Measure(availableSize);
        }
        return default;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // One grid in device pixels, every tile in its cell; dpi converts it back to WPF's unit.
        DpiScale dpi = VisualTreeHelper.GetDpi(this);
        // A grid in device pixels keeps cell edges on whole pixels; at 150% scaling a
        // 400-unit-wide panel is laid out as 600 pixels and divided back by 1.5.
        IReadOnlyList<ScreenRect> cells = ScreenLayout.Grid(
            new ScreenRect(0, 0, finalSize.Width * dpi.DpiScaleX, finalSize.Height * dpi.DpiScaleY),
            Children.Count,
            Aspect);

        for (int i = 0; i < Children.Count; i++)
        {
            // A tile beyond the grid's cells gets an empty rect.
            ScreenRect cell = i < cells.Count ? cells[i] : default;
            Children[i].Arrange(new Rect(cell.X / dpi.DpiScaleX, cell.Y / dpi.DpiScaleY,
                cell.Width / dpi.DpiScaleX, cell.Height / dpi.DpiScaleY));
        }

        // Every tile's name draws at one size: the fit of all labels in the first cell.
        List<ChoiceTile> tiles = Children.OfType<ChoiceTile>().ToList();
        // With no tiles or no cells no name size is worked out and the tiles keep their last one.
        if (tiles.Count > 0 && cells.Count > 0)
        {
            double fit = AiOptionsControl.NameFit(tiles.Select(tile => tile.Tile.Label),
                cells[0].Width / dpi.DpiScaleX, cells[0].Height / dpi.DpiScaleY);
            foreach (ChoiceTile tile in tiles)
            {
                tile.NameFit = fit;
            }
        }
        return finalSize;
    }

    private void OnScreenChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "Tiles")
        {
            Update();
        }
    }

    /// <summary>Rebuilds only when the box's own tiles changed.</summary>
    private void Update()
    {
        IReadOnlyList<GuestTile> fresh = _screen.TilesOf(_box);
        // Compared with the last shown list, so a "Tiles" change for another box keeps these
        // tiles, their pictures and their handlers as they are.
        if (fresh.SequenceEqual(_shown))
        {
            return;
        }
        _shown = fresh;
        // Old tiles are dropped here with their tap handlers; nothing else holds them.
        Children.Clear();

        // One picture per tile, through the shared picture cache.
        IReadOnlyList<BitmapImage?> pictures = _pictures.For([.. fresh.Select(tile => tile.Picture)]);
        List<ChoiceTile> created = fresh.Select(
            (tile, i) => new ChoiceTile(tile, _choice, pictures[i], _main, _text)).ToList();
        // Names show only when the box asks for them and at least one tile has a label; otherwise
        // no tile reserves a name band.
        Named = _showNames && created.Any(tile => !string.IsNullOrEmpty(tile.Tile.Label));
        // Set before the loop and the arrange pass, since the grid's cell ratio in ArrangeOverride
        // reads it through Aspect.
        PictureAspect = AspectOf(created);
        foreach (ChoiceTile tile in created)
        {
            tile.Named = Named;
            tile.MouseLeftButtonUp += OnTileUp;
            Children.Add(tile);
        }
        // Children changed but the panel's own measured size stays zero, so only a new arrange is
        // asked for.
        InvalidateArrange();
    }

    /// <summary>
    /// Look and Mode have fixed ratios; Print takes the prints' ratio when they all agree within 2%,
    /// else the 1:1 slot.
    /// </summary>
    private double AspectOf(IReadOnlyList<ChoiceTile> tiles)
    {
        if (_choice == "look")
        {
            return LookAspect;
        }
        if (_choice != "print")
        {
            return ModeAspect;
        }
        // Only pictures with a positive pixel height count, so a broken or missing print never
        // divides by zero.
        double[] ratios = tiles
            .Select(tile => tile.Picture)
            .OfType<BitmapSource>()
            .Where(picture => picture.PixelHeight > 0)
            .Select(picture => (double)picture.PixelWidth / picture.PixelHeight)
            .ToArray();
        // Ratios agree when the widest over the narrowest is at most 1.02: prints at 1.50 and 1.52
        // give 1.013 and take the first print's ratio; 1.5 and 0.667 fall back to the 1:1 slot. No
        // readable picture also means 1:1.
        return ratios.Length > 0 && ratios.Max() / ratios.Min() <= 1.02 ? ratios[0] : MixedPrintAspect;
    }

    /// <summary>Sends the tapped tile — the current tile whose item matches the tap.</summary>
    private void OnTileUp(object sender, MouseButtonEventArgs e)
    {
        // Taps after Dispose do nothing.
        if (_disposed || sender is not ChoiceTile tile)
        {
            return;
        }
        // Marked handled before the command runs, so the tap stops at this tile.
        e.Handled = true;
        // The tile is looked up again in the screen's current tiles by item, so the command gets
        // the live tile, or null when the item is gone.
        _host?.ChooseTileCommand.Execute(
            _screen.TilesOf(_box).FirstOrDefault(each => each.Item == tile.Tile.Item));
    }

    /// <summary>
    /// One item in its cell: a picture (cover-filled for Look, fitted for Print) or a mode icon on a
    /// rounded plate, with an optional name beneath. A dimmed tile draws faded.
    /// </summary>
    private sealed class ChoiceTile : FrameworkElement
    {
        private readonly string _choice;
        private readonly Brush _main;
        private readonly Brush _text;
        private double _nameFit;

        public ChoiceTile(GuestTile tile, string choice, BitmapImage? picture, Brush main, Brush text)
        {
            Tile = tile;
            _choice = choice;
            Picture = picture;
            _main = main;
            _text = text;
            Opacity = tile.Dimmed ? 0.35 : 1;
        }

        public GuestTile Tile { get; }

        public BitmapImage? Picture { get; }

        /// <summary>Whether the tile draws its name under the picture.</summary>
        public bool Named { get; set; }

        /// <summary>The name's text size; re-renders when it changes.</summary>
        public double NameFit
        {
            get => _nameFit;
            set
            {
                // Repeated arrange passes set the same size; only a real change repaints.
                if (Math.Abs(_nameFit - value) > 1e-9)
                {
                    _nameFit = value;
                    InvalidateVisual();
                }
            }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            Size size = RenderSize;
            // A tile arranged into an empty rect draws nothing.
            if (Math.Min(size.Width, size.Height) <= 0)
            {
                return;
            }
            // A transparent fill makes the whole tile rect hit-testable, not only its drawn parts.
            drawingContext.DrawRectangle(
                System.Windows.Media.Brushes.Transparent,
                null,
                new Rect(size));

            // A tile with no picture draws its name alone.
            if (Picture == null && _choice != "mode")
            {
                SmartText.DrawAt(drawingContext, Tile.Label,
                    new Point(size.Width / 2, size.Height / 2), NameFit, _text);
                return;
            }

            // A name reserves its band at the foot of the tile; the picture fills the rest.
            double nameBand = Named ? (size.Height * 0.2) / 1.2 : 0;
            Rect picture = new(0, 0, size.Width, size.Height - nameBand);
            if (picture.Width > 0 && picture.Height > 0)
            {
                if (_choice == "mode")
                {
                    // The icon on a plate rounded at 8% of its shorter side.
                    double cornerRadius = Math.Min(picture.Width, picture.Height) * 0.08;
                    drawingContext.DrawRoundedRectangle(_main, null, picture, cornerRadius, cornerRadius);
                    ModeIcons.Draw(drawingContext, Tile.Item, picture, _text);
                }
                else if (_choice == "print")
                {
                    drawingContext.DrawImage(Picture!, Fit(picture, Picture!.PixelWidth, Picture.PixelHeight, false));
                }
                else
                {
                    // A cover-filled picture overflows its slot, so it is clipped to the picture
                    // area and kept out of the name band.
                    drawingContext.PushClip(new RectangleGeometry(picture));
                    drawingContext.DrawImage(Picture!, Fit(picture, Picture!.PixelWidth, Picture.PixelHeight, true));
                    drawingContext.Pop();
                }
            }

            if (Named)
            {
                SmartText.DrawAt(drawingContext, Tile.Label,
                    new Point(size.Width / 2, size.Height - nameBand / 2), NameFit, _text);
            }
        }

        /// <summary>Cover centres the overflow; fit letterboxes inside the slot.</summary>
        private static Rect Fit(Rect slot, int width, int height, bool cover)
        {
            if (width <= 0 || height <= 0)
            {
                // A picture with no pixel size is stretched over the whole slot.
                return slot;
            }
            double scale = cover
                ? Math.Max(slot.Width / width, slot.Height / height)
                : Math.Min(slot.Width / width, slot.Height / height);
            double w = width * scale;
            double h = height * scale;
            // The scaled image is centred: a 300×200 image in a 100×100 slot covers at 150×100
            // from x −25, or fits at 100×66.7 from y 16.7.
            return new Rect(slot.X + (slot.Width - w) / 2, slot.Y + (slot.Height - h) / 2, w, h);
        }
    }
}
