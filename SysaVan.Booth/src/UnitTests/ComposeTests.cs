/*
 * Checks the image compositor end to end. Before each test it writes three solid-colour JPEG shots
 * into a fresh temp folder, and it deletes that folder after the test. The main test renders a
 * single photo, a three-slot strip, a free-form design print and an animated GIF from those shots,
 * then decodes each result and checks sizes and sampled pixels. A second test sets a GIF byte cap
 * so low that the smaller remake is forced. A third checks that the trial mark reaches the centre
 * row of a copy but not its corner.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SysaVan.Booth.Services.Compositing;
using SysaVan.Booth.Services.Imaging;

namespace SysaVan.Booth.UnitTests;

public class ComposeTests
{
    /// <summary>
    /// Set by SetUp before every test, which is why the null-forgiving initialisers hold.
    /// </summary>
    private string _dir = null!;
    private List<string> _shots = null!;

    [SetUp]
    public void MakeShots()
    {
        // A uniquely named temp folder keeps repeated or parallel runs from sharing shot files.
        _dir = Directory.CreateTempSubdirectory("sysavan-compose-").FullName;
        _shots = [];
        // Each shot is one pure colour, so the dominant channel of a sampled pixel tells which
        // shot landed where.
        foreach (var (i, colour) in new[] { (1, Color.Red), (2, Color.Green), (3, Color.Blue) })
        {
            var path = Path.Combine(_dir, $"shot{i}.jpg");
            // JPEG is lossy, so later checks compare channels against thresholds rather than exact
            // values.
            using var shot = new Image<Rgba32>(300, 200, colour);
            shot.SaveAsJpeg(path);
            _shots.Add(path);
        }
    }

    [TearDown]
    public void Clean() => Directory.Delete(_dir, recursive: true);

    [Test]
    public async Task Shots_MakeTheSingle_TheStrip_TheDesignPrint_AndTheGif()
    {
        using var single = new MemoryStream();
        await Compositor.ComposeSingleAsync(new SingleRequest(_shots[0], CaptureLook.Color), single);
        using var strip = new MemoryStream();
        var made = await Compositor.ComposePrintAsync(new PrintRequest(_shots, PrintLayouts.Strip3, null, CaptureLook.Color), strip);
        using var design = new MemoryStream();
        // The window sits at (100,100) and is 600×400, rotated 10 degrees; its 2 picks the green
        // second shot that the centre check expects.
        await Compositor.ComposeDesignPrintAsync(new DesignPrintRequest(1200, 1800, new PrintBackground("#000000"),
            [new WindowLayer(new RectangleF(100, 100, 600, 400), 2, Rotation: 10)], _shots, CaptureLook.Color), design);
        using var gif = new MemoryStream();
        var animated = await Compositor.ComposeGifAsync(new GifRequest(_shots, CaptureLook.Sepia), gif);

        using var singleImage = Image.Load<Rgba32>(single.ToArray());
        using var stripImage = Image.Load<Rgba32>(strip.ToArray());
        using var designImage = Image.Load<Rgba32>(design.ToArray());
        using var gifImage = Image.Load<Rgba32>(gif.ToArray());
        Assert.Multiple(() =>
        {
            // The 300×200 source is 3:2, and so is the 1800×1200 single.
            Assert.That((singleImage.Width, singleImage.Height), Is.EqualTo((1800, 1200)));
            Assert.That((made.Layout.Id, stripImage.Width, stripImage.Height), Is.EqualTo((PrintLayouts.Strip3, 600, 1800)));
            // Slot 2 holds the green shot; the margin stays paper white.
            Assert.That(stripImage[300, 667].G, Is.GreaterThan(100));
            Assert.That(stripImage[300, 667].R, Is.LessThan(60));
            // (5,5) is in the margin; red above 240 means white, because green and blue shots both
            // carry little red.
            Assert.That(stripImage[5, 5].R, Is.GreaterThan(240));
            // The window's centre shows the green shot on the black page; a far corner stays black.
            Assert.That(designImage[400, 300].G, Is.GreaterThan(100));
            Assert.That(designImage[1100, 1700].G, Is.LessThan(20));
            Assert.That((gifImage.Frames.Count, gifImage.Width, animated.Frames), Is.EqualTo((3, 1080, 3)));
        });
    }

    [Test]
    public async Task Gif_OverTheSizeCap_IsMadeAgainSmaller()
    {
        using var gif = new MemoryStream();
        // With a cap of one byte any first encoding is too big, so the result must come from the
        // smaller remake.
        var made = await Compositor.ComposeGifAsync(new GifRequest(_shots, CaptureLook.Color), gif, maxBytes: 1, CancellationToken.None);
        Assert.That((made.Width, made.Height), Is.EqualTo((Compositor.SmallGifLongSide, 480)));
    }

    [Test]
    public void TrialMark_StampsTheMiddle_AndLeavesTheCorners()
    {
        using var copy = new Image<Rgba32>(600, 400, Color.White);
        TrialMark.Apply(copy);
        var marked = 0;
        for (var x = 0; x < 600; x++)
        {
            // Counts pixels on the middle row, y=200, whose red dropped below the white copy's
            // 255.
            marked += copy[x, 200].R < 250 ? 1 : 0;
        }

        Assert.Multiple(() =>
        {
            Assert.That(marked, Is.GreaterThan(20));
            // A corner pixel must stay exactly white.
            Assert.That(copy[2, 2], Is.EqualTo(new Rgba32(255, 255, 255)));
        });
    }
}
