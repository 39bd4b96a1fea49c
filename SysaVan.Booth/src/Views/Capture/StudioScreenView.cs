using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using SysaVan.Booth.Services.Capture.Kiosk;
using SysaVan.Booth.Services.Capture.Studio;
using SysaVan.Booth.ViewModels.Capture;
using Serilog;

namespace SysaVan.Booth.Views.Capture;

/// <summary>
/// One guest screen drawn by the Studio's engine: everything is sized to its own box, so a
/// screen resolution changes what is on screen and never where things are.
/// </summary>
public sealed class StudioScreenView : Panel
{
    /// <summary>The step this screen shows.</summary>
    public static readonly DependencyProperty ScreenProperty = DependencyProperty.Register(
        nameof(Screen),
        typeof(GuestStepScreen),
        typeof(StudioScreenView),
        new PropertyMetadata(null, OnContentChanged));

    /// <summary>The guest screen that hosts this one, wherever it sits.</summary>
    public static readonly DependencyProperty HostProperty = DependencyProperty.Register(
        nameof(Host),
        typeof(GuestScreenViewModel),
        typeof(StudioScreenView),
        new PropertyMetadata(null, OnContentChanged));

    private readonly List<Placed> _placed = [];
    private readonly List<ShownButton> _buttons = [];
    private readonly List<IDisposable> _boxes = [];
    private GuestStepScreen? _followed;
    private MediaElement? _video;
    private string? _videoFile;
    private bool _dirty;
    private bool _released;

    /// <summary>The smart-box kinds this screen draws, in case a caller wants others.</summary>
    public StudioSmartBoxes SmartBoxes { get; set; } = StudioSmartBoxes.Default;

    public StudioScreenView()
    {
        ClipToBounds = true;         // covered backgrounds and art overflow — that is the cover.
        UseLayoutRounding = false;   // boxes cover, they do not round to whole pixels.
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
        MouseLeftButtonUp += OnTapUp;
        Unloaded += (_, _) => Release();
    }

    public GuestStepScreen? Screen
    {
        get => (GuestStepScreen?)GetValue(ScreenProperty);
        set => SetValue(ScreenProperty, value);
    }

    public GuestScreenViewModel? Host
    {
        get => (GuestScreenViewModel?)GetValue(HostProperty);
        set => SetValue(HostProperty, value);
    }

    /// <summary>The smart buttons' private state. Null borrows the host's own copy.</summary>
    public GuestSmartState? Smart { get; set; }

    // ————————————————— what it shows —————————————————

    /// <summary>
    /// Let the picture go: the screen is no longer followed, the video stops and closes its
    /// file, and the smart boxes are disposed.
    /// </summary>
    public void Release()
    {
        // Set before Follow(null) so a later Build, which Measure can still trigger, sees the view
        // as released.
        _released = true;
        Follow(null);
        ReleaseVideo();
        ReleaseBoxes();
    }

    /// <summary>
    /// Stops every background video under <paramref name="root"/> and returns the files they
    /// played, so they can be deleted. Background pictures are not returned.
    /// </summary>
    public static IReadOnlyList<string> ReleaseBackgrounds(DependencyObject root)
    {
        ArgumentNullException.ThrowIfNull(root);
        var files = new List<string>();
        ReleaseBackgrounds(root, files);
        return files;
    }

    private static void ReleaseBackgrounds(DependencyObject root, List<string> files)
    {
        // A screen view is not searched further: its own children are only the player and pictures
        // it placed, and ReleaseVideo already stopped them.
        if (root is StudioScreenView screen)
        {
            screen.ReleaseVideo();
            // _videoFile is kept after ReleaseVideo clears _video, so the path of a player already
            // released is still returned.
            if (screen._videoFile is { } file)
                files.Add(file);
            return;
        }
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            ReleaseBackgrounds(VisualTreeHelper.GetChild(root, i), files);
    }

    // ————————————————— layout —————————————————

    protected override Size MeasureOverride(Size availableSize)
    {
        // Build runs in measure, not in the property callback, so Screen and Host set together are
        // rebuilt once.
        if (_dirty) Build();
        // Unbounded space measures as zero rather than infinity, since every frame is worked out
        // from this size.
        var size = new Size(
            double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width,
            double.IsInfinity(availableSize.Height) ? 0 : availableSize.Height);
        Place(size, (element, rect) => element.Measure(rect.Size));
        return size;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        Place(finalSize, (element, rect) => element.Arrange(rect));
        return finalSize;
    }

    /// <summary>
    /// Windows can move the page to another display that scales differently. The next pass
    /// places every child against the new DPI.
    /// </summary>
    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        InvalidateMeasure();
    }

    private static void OnContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var view = (StudioScreenView)d;
        view._dirty = true;
        view.InvalidateMeasure();
    }

    /// <summary>Hands every child its own frame, worked out in device pixels and turned back into DIPs.</summary>
    private void Place(Size size, Action<UIElement, Rect> place)
    {
        var design = Screen?.Design;
        if (design is null) return;

        // Frames are computed in device pixels and divided back by the DPI scale, so a 1.5 scale
        // turns a 300 pixel box into 200 DIPs.
        var dpi = VisualTreeHelper.GetDpi(this);
        var layout = ScreenLayout.FromDips(size.Width, size.Height, dpi.DpiScaleX, dpi.DpiScaleY, design.Orientation);
        foreach (var item in _placed)
        {
            var frame = item.Place(layout);
            place(item.Element, new Rect(
                frame.X / dpi.DpiScaleX,
                frame.Y / dpi.DpiScaleY,
                frame.Width / dpi.DpiScaleX,
                frame.Height / dpi.DpiScaleY));
        }
    }

    // ————————————————— building —————————————————

    /// <summary>Remakes every child from the screen's design.</summary>
    private void Build()
    {
        _dirty = false;
        Children.Clear();
        _placed.Clear();
        _buttons.Clear();
        // The old player is stopped and closed before the new build so its file handle is let go;
        // otherwise a rebuild would hold two files open.
        ReleaseVideo();
        ReleaseBoxes();
        // A released view follows no screen, so a rebuild after Unloaded never re-subscribes to
        // PropertyChanged and never restarts a video.
        Follow(_released ? null : Screen);

        var step = Screen;
        var design = step?.Design;
        if (step is null || design is null)
        {
            // Without a design the panel draws nothing and, with a null background, takes no taps
            // on its empty area.
            Background = null;
            return;
        }

        // A transparent background, unlike null, makes empty areas hit-testable, so OnTapUp gets
        // taps that land on no element.
        Background = Brushes.Transparent;

        // Background first: the page's own color behind it, then the picture or the video.
        var background = design.Background;
        // The colour layer takes no hits, so taps pass to the panel itself.
        var color = new Rectangle { Fill = new SolidColorBrush(background.Color), IsHitTestVisible = false };
        Add(color, layout => layout.Display);

        if (background.Image is { } image)
            Add(Picture(image, opacity: 1), layout => layout.Cover(image.PixelWidth, image.PixelHeight));
        else if (background.VideoPath is { } video && !_released)
            AddVideo(video);

        // The elements, each inside its own box.
        var touches = new List<Placed>();
        foreach (var part in design.Parts)
        {
            var element = part.Element;
            switch (element)
            {
                case StudioSmartElement smart:
                    var smartBoxes = SmartBoxes;
                    var smartContext = new StudioSmartBoxContext(smart, step, design.Colors, Host)
                    {
                        Smart = Smart ?? Host?.Smart,
                    };
                    var box = smartBoxes.Create(smartContext);
                    // Only boxes that are disposable are kept, and each is disposed on the next
                    // build or on release.
                    if (box is IDisposable disposable)
                        _boxes.Add(disposable);
                    box.Opacity = smart.Opacity;
                    Add(box, layout => layout.Box(smart.Box));
                    break;

                case StudioImageElement when part.Picture is { } picture:
                    Add(Picture(picture, element.Opacity), layout => ScreenLayout.Fit(
                        picture.PixelWidth, picture.PixelHeight, layout.Box(element.Box)));
                    break;

                case StudioButtonElement button:
                {
                    Image? shownFace = null, printFaceImage = null;
                    if (part.Face is { } printFace)
                    {
                        // The print face is added before the shown face, so the shown face sits
                        // above it.
                        printFaceImage = Picture(printFace, button.Opacity);
                        Add(printFaceImage, layout => ScreenLayout.Fit(
                            printFace.PixelWidth, printFace.PixelHeight,
                            layout.Box(StartButtonFaces.FaceBox(button))));
                    }
                    if (part.Picture is { } face)
                    {
                        shownFace = Picture(face, button.Opacity);
                        // The face fits its box but never grows past its own size.
                        Add(shownFace, layout => ScreenLayout.FitDown(
                            face.PixelWidth, face.PixelHeight, layout.Box(button.Box)));
                    }

                    var touch = new StudioTouchArea(shownFace, button.Opacity, printFaceImage);
                    var action = button.Action;
                    // Worked out once per build, so the click handler decides between
                    // ChooseCommand and ActCommand without looking at the design again.
                    var namesItself = NamesItself(button, design.Design);
                    // The name a screen reader hears: the button's own label, the step's offer, the copy's label or the action.
                    AutomationProperties.SetName(touch, button.Label
                        ?? step.Buttons.FirstOrDefault(offered => offered.Action == action)?.Label
                        ?? (Smart ?? Host?.Smart)?.Copy.ButtonLabel(action)
                        ?? action);
                    touch.Click += (_, _) =>
                    {
                        // A button that names its own pictures passes itself, so the host sees
                        // which button; others pass only the action string.
                        if (namesItself)
                            Host?.ChooseCommand.Execute(button);
                        else
                            Host?.ActCommand.Execute(action);
                    };
                    // Touch areas are held back and added after the ring, so they sit over every
                    // picture and smart box.
                    touches.Add(new Placed(touch, layout => layout.Box(button.TouchArea)));
                    _buttons.Add(new ShownButton(button.Id, action, shownFace, touch));
                    break;
                }

                case StudioTextElement when part.Picture is { } picture:
                    Add(Picture(picture, element.Opacity), layout => ScreenLayout.FitDown(
                        picture.PixelWidth, picture.PixelHeight, layout.Box(element.Box)));
                    break;
            }
        }

        // The share screen's countdown ring.
        if (step.Kind == "share")
        {
            var smart = Smart ?? Host?.Smart;
            if (smart is not null)
            {
                var ring = new TimeoutRingControl(design.Colors, smart);
                // The ring is kept with the smart boxes so it is disposed on the next build or on
                // release.
                _boxes.Add(ring);
                Add(ring, layout => RingPlace(layout.Frame));
            }
        }

        // Touches go in last, over everything.
        foreach (var (element, place) in touches)
            Add(element, place);

        ShowOffered();
    }

    /// <summary>
    /// A choice names the pictures it offers itself; every other button shows the session's own.
    /// </summary>
    private static bool NamesItself(StudioButtonElement button, StudioDesign design)
        => button.Action == "choose"
            || (button.Action == "start" && design.Version == 2);

    /// <summary>The countdown readout, in the screen's top-right corner.</summary>
    private static ScreenRect RingPlace(ScreenRect frame)
    {
        // On a 1080 by 1920 frame the ring is 108 wide with a 27 margin, set 27 in from the top
        // and right edges.
        var ring = Math.Round(Math.Min(frame.Width, frame.Height) * TimeoutRingControl.SizeShare);
        var margin = Math.Round(Math.Min(frame.Width, frame.Height) * TimeoutRingControl.MarginShare);
        return new ScreenRect(frame.X + frame.Width - margin - ring, frame.Y + margin, ring, ring);
    }

    private void Add(UIElement element, Func<ScreenLayout, ScreenRect> place)
    {
        Children.Add(element);
        _placed.Add(new Placed(element, place));
    }

    private static Image Picture(BitmapSource source, double opacity)
        => new()
        {
            Source = source,
            Stretch = Stretch.Fill,
            Opacity = opacity,
            IsHitTestVisible = false
        };

    // ————————————————— the background video —————————————————

    private void AddVideo(string path)
    {
        var player = new MediaElement
        {
            LoadedBehavior = MediaState.Manual,
            UnloadedBehavior = MediaState.Manual,
            IsMuted = true,
            Volume = 0,
            Stretch = Stretch.Fill,
            IsHitTestVisible = false,
            Source = new Uri(path, UriKind.Absolute),
        };
        player.Loaded += (_, _) =>
        {
            // A player from an earlier build may load late; only the current one plays, so a
            // replaced video never starts again.
            if (ReferenceEquals(player, _video)) player.Play();
        };
        // Before MediaOpened the natural size is zero and the video fills the display; once known,
        // the next arrange covers by its own aspect.
        player.MediaOpened += (_, _) => InvalidateArrange(); // its size decides the cover
        player.MediaEnded += (_, _) =>
        {
            // A stale player that ends is left stopped; only the current one loops back to the
            // start.
            if (!ReferenceEquals(player, _video)) return;
            player.Position = TimeSpan.Zero;
            player.Play();
        };
        player.MediaFailed += (_, e) =>
        {
            Host?.ScreenProblem("the background video " + path, e.ErrorException);
            // A failed video is collapsed so the background colour beneath shows through, and the
            // host is told with the path.
            player.Visibility = Visibility.Collapsed;
        };

        _video = player;
        _videoFile = path;
        Add(player, layout => player is { NaturalVideoWidth: > 0, NaturalVideoHeight: > 0 }
            ? layout.Cover(player.NaturalVideoWidth, player.NaturalVideoHeight)
            : layout.Display);
    }

    private void ReleaseVideo()
    {
        var player = _video;
        _video = null;
        if (player is null) return;
        player.Stop();
        player.Close();
        player.Source = null;
    }

    private void ReleaseBoxes()
    {
        foreach (var box in _boxes)
            box.Dispose();
        _boxes.Clear();
    }

    // ————————————————— the screen's offers and dims —————————————————

    /// <summary>
    /// Keeps track of the screen being drawn, so the buttons follow its offers and dims as
    /// they change.
    /// </summary>
    private void Follow(GuestStepScreen? screen)
    {
        // Following the same screen again would add the handler twice and make every change call
        // ShowOffered twice.
        if (ReferenceEquals(screen, _followed)) return;
        if (_followed is not null)
            _followed.PropertyChanged -= OnScreenPropertyChanged;
        _followed = screen;
        if (screen is not null)
            screen.PropertyChanged += OnScreenPropertyChanged;
    }

    private void OnScreenPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(GuestStepScreen.Buttons) or nameof(GuestStepScreen.DimmedElements))
            ShowOffered();
    }

    /// <summary>
    /// Shows the buttons the screen shows, and dims those it does not offer or asks to dim.
    /// Every button is made by the build; here it is only shown, hidden or dimmed.
    /// </summary>
    private void ShowOffered()
    {
        foreach (var item in _buttons)
        {
            // A null screen shows no button; the null-forgiving use of Screen below is only
            // reached when shown is true.
            var shown = Screen?.Shows(item.Action) ?? false;
            var visibility = shown ? Visibility.Visible : Visibility.Collapsed;
            // A shown button is dimmed when not offered or asked to dim; a hidden one is never
            // left dimmed.
            item.Touch.Dimmed = shown && (!Screen!.Offers(item.Action) || Screen.Dims(item.Id));
            item.Touch.Visibility = visibility;
            // The print face is not hidden with the button; only the shown face and the touch area
            // follow the offers.
            if (item.Picture is not null) item.Picture.Visibility = visibility;
        }
    }

    // ————————————————— the background touch —————————————————

    private void OnTapUp(object? sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // A tap a button already handled does not also count as a tap on the background.
        if (e.Handled) return;
        if (Screen?.Design is not null)
            Host?.TapAnywhere();
    }

    /// <summary>One child and where it sits, every frame it is given.</summary>
    private readonly record struct Placed(UIElement Element, Func<ScreenLayout, ScreenRect> Place);

    /// <summary>A button of the screen: its id, its action, its face and its touch area.</summary>
    private readonly record struct ShownButton(
        string Id,
        string Action,
        UIElement? Picture,
        StudioTouchArea Touch);
}
