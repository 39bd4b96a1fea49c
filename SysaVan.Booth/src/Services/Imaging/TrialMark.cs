using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace SysaVan.Booth.Services.Imaging;

/// <summary>
/// The trial watermark: the word <see cref="Word"/> in block letters across the picture's
/// diagonal, half see-through grey so it reads on light and dark pictures alike.
/// </summary>
public static class TrialMark
{
    public const string Word = "TRIAL";

    /// <summary>The share of the diagonal the word spans.</summary>
    private const double DiagonalShare = 0.6;

    private static readonly Rgba32 _ink = new(128, 128, 128, 110);

    /// <summary>5x7 block letters, one string per row.</summary>
    private static readonly Dictionary<char, string[]> _glyphs = new()
    {
        ['T'] = ["#####", "..#..", "..#..", "..#..", "..#..", "..#..", "..#.."],
        ['R'] = ["####.", "#...#", "#...#", "####.", "#.#..", "#..#.", "#...#"],
        ['I'] = ["#####", "..#..", "..#..", "..#..", "..#..", "..#..", "#####"],
        ['A'] = [".###.", "#...#", "#...#", "#####", "#...#", "#...#", "#...#"],
        ['L'] = ["#....", "#....", "#....", "#....", "#....", "#....", "#####"],
    };

    private const int GlyphWidth = 5, GlyphHeight = 7;

    /// <summary>The word's width in glyph cells, a one-cell gap between letters.</summary>
    private static readonly int _cells = Word.Length * (GlyphWidth + 1) - 1;

    /// <summary>Where the word goes on a <paramref name="width"/>x<paramref name="height"/> picture: centred, along the rising diagonal.</summary>
    public static MarkPlacement Place(int width, int height)
    {
        var wordLength = Math.Sqrt((double)width * width + (double)height * height) * DiagonalShare;
        return new MarkPlacement(width / 2.0, height / 2.0, -Math.Atan2(height, width) * 180 / Math.PI, wordLength / _cells, wordLength);
    }

    /// <summary>The mark alone on a transparent picture of the given size (burnt into videos by ffmpeg).</summary>
    public static Image<Rgba32> Render(int width, int height)
    {
        var place = Place(width, height);
        var angle = place.AngleDeg * Math.PI / 180;
        var (cos, sin) = (Math.Cos(angle), Math.Sin(angle));
        var mark = new Image<Rgba32>(width, height);
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                // The pixel turned back into the word's own frame, in glyph cells from its corner.
                double dx = x + 0.5 - place.CenterX, dy = y + 0.5 - place.CenterY;
                var u = (dx * cos + dy * sin) / place.Scale + _cells / 2.0;
                var v = (-dx * sin + dy * cos) / place.Scale + GlyphHeight / 2.0;
                if (Inked(u, v))
                {
                    mark[x, y] = _ink;
                }
            }
        }

        return mark;
    }

    /// <summary>Stamps the mark onto the picture, in place.</summary>
    public static void Apply(Image image)
    {
        ArgumentNullException.ThrowIfNull(image);
        using var mark = Render(image.Width, image.Height);
        image.Mutate(c => c.DrawImage(mark, new Point(0, 0), 1f));
    }

    private static bool Inked(double u, double v)
    {
        if (u < 0 || v < 0 || u >= _cells || v >= GlyphHeight)
        {
            return false;
        }

        var column = (int)u;
        var letter = column / (GlyphWidth + 1);
        var inLetter = column % (GlyphWidth + 1);
        return inLetter < GlyphWidth && _glyphs[Word[letter]][(int)v][inLetter] == '#';
    }
}
