// Stand-in for SixLabors.ImageSharp.Drawing (see ImageSharp.Drawing.csproj): the canvas, brushes and
// ellipse the booth draws with, doing the pixel work over ImageSharp 2.1.13. No anti-aliasing.
using System.Numerics;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp.Processing.Processors.Transforms;

namespace SixLabors.ImageSharp.Drawing
{
    /// <summary>A closed shape a brush can fill.</summary>
    public interface IPath
    {
        RectangleF Bounds { get; }

        bool Contains(float x, float y);
    }

    /// <summary>An ellipse by its centre and its width and height (or a circle by its radius).</summary>
    public sealed class EllipsePolygon : IPath
    {
        private readonly PointF _centre;
        private readonly SizeF _radii;

        public EllipsePolygon(float x, float y, float radius)
            : this(x, y, radius * 2, radius * 2)
        {
        }

        public EllipsePolygon(float x, float y, float width, float height)
        {
            _centre = new PointF(x, y);
            _radii = new SizeF(width / 2, height / 2);
        }

        public RectangleF Bounds => new(_centre.X - _radii.Width, _centre.Y - _radii.Height, _radii.Width * 2, _radii.Height * 2);

        public bool Contains(float x, float y)
        {
            var dx = (x - _centre.X) / _radii.Width;
            var dy = (y - _centre.Y) / _radii.Height;
            return dx * dx + dy * dy <= 1;
        }
    }
}

namespace SixLabors.ImageSharp.Drawing.Processing
{
    /// <summary>A colour per point.</summary>
    public abstract class Brush
    {
        internal abstract Vector4 ColourAt(float x, float y);
    }

    public sealed class SolidBrush : Brush
    {
        private readonly Vector4 _colour;

        public SolidBrush(Color colour) => _colour = colour.ToPixel<RgbaVector>().ToVector4();

        internal override Vector4 ColourAt(float x, float y) => _colour;
    }

    public enum GradientRepetitionMode
    {
        /// <summary>Past the ends the end colours go on.</summary>
        None,
    }

    public readonly struct ColorStop
    {
        public ColorStop(float ratio, Color color)
        {
            Ratio = ratio;
            Color = color;
        }

        public float Ratio { get; }

        public Color Color { get; }
    }

    /// <summary>Colours that change along the line from one point to another.</summary>
    public sealed class LinearGradientBrush : Brush
    {
        private readonly Vector2 _start;
        private readonly Vector2 _along;
        private readonly ColorStop[] _stops;

        public LinearGradientBrush(PointF p1, PointF p2, GradientRepetitionMode repetitionMode, params ColorStop[] colorStops)
        {
            _start = new Vector2(p1.X, p1.Y);
            _along = new Vector2(p2.X, p2.Y) - _start;
            _stops = colorStops.OrderBy(s => s.Ratio).ToArray();
        }

        internal override Vector4 ColourAt(float x, float y)
        {
            var lengthSquared = _along.LengthSquared();
            var t = lengthSquared == 0 ? 0 : Vector2.Dot(new Vector2(x, y) - _start, _along) / lengthSquared;
            if (t <= _stops[0].Ratio)
            {
                return _stops[0].Color.ToPixel<RgbaVector>().ToVector4();
            }

            for (var i = 1; i < _stops.Length; i++)
            {
                if (t <= _stops[i].Ratio)
                {
                    var (a, b) = (_stops[i - 1], _stops[i]);
                    var span = b.Ratio - a.Ratio;
                    return Vector4.Lerp(a.Color.ToPixel<RgbaVector>().ToVector4(), b.Color.ToPixel<RgbaVector>().ToVector4(), span == 0 ? 1 : (t - a.Ratio) / span);
                }
            }

            return _stops[^1].Color.ToPixel<RgbaVector>().ToVector4();
        }
    }

    /// <summary>How a canvas draws: blending, and a transform about the canvas origin.</summary>
    public sealed class DrawingOptions
    {
        public GraphicsOptions GraphicsOptions { get; set; } = new();

        public Matrix4x4 Transform { get; set; } = Matrix4x4.Identity;
    }

    public static class PaintExtensions
    {
        /// <summary>Draws on the image through a <see cref="DrawingCanvas"/>; each call lands at once.</summary>
        public static IImageProcessingContext Paint(this IImageProcessingContext context, Action<DrawingCanvas> paint)
        {
            paint(new DrawingCanvas(context));
            return context;
        }
    }

    /// <summary>Draws images and fills onto the image being processed, under a stack of options.</summary>
    public sealed class DrawingCanvas
    {
        private readonly IImageProcessingContext _context;
        private readonly Stack<DrawingOptions> _saved = new();
        private DrawingOptions _options = new();

        internal DrawingCanvas(IImageProcessingContext context) => _context = context;

        public void Save(DrawingOptions options)
        {
            _saved.Push(_options);
            _options = options;
        }

        public void Restore()
        {
            if (_saved.Count > 0)
            {
                _options = _saved.Pop();
            }
        }

        /// <summary>
        /// The source part of <paramref name="image"/> stretched over <paramref name="destination"/>,
        /// then turned and moved by the current transform (a rotation and translation).
        /// </summary>
        public void DrawImage(Image image, Rectangle source, RectangleF destination, IResampler? sampler)
        {
            var width = Math.Max(1, (int)Math.Round(destination.Width));
            var height = Math.Max(1, (int)Math.Round(destination.Height));
            using var art = image.Clone(c =>
            {
                if (source != image.Bounds())
                {
                    c.Crop(source);
                }

                if (source.Width != width || source.Height != height)
                {
                    c.Resize(width, height, sampler ?? KnownResamplers.Bicubic);
                }
            });

            var centre = new Vector2(destination.X + destination.Width / 2, destination.Y + destination.Height / 2);
            var transform = _options.Transform;
            var degrees = MathF.Atan2(transform.M12, transform.M11) * 180 / MathF.PI;
            if (MathF.Abs(degrees) > 0.001f)
            {
                // Turned about its own centre, whose place the transform gives; the corners grow the frame.
                art.Mutate(c => c.Rotate(degrees));
            }

            centre = Vector2.Transform(centre, transform);
            var at = new Point((int)Math.Round(centre.X - art.Width / 2f), (int)Math.Round(centre.Y - art.Height / 2f));
            _context.DrawImage(art, at, _options.GraphicsOptions);
        }

        /// <summary>Fills the whole image with the brush.</summary>
        public void Fill(Brush brush) => Fill(brush, null);

        /// <summary>Fills the inside of <paramref name="path"/> with the brush.</summary>
        public void Fill(Brush brush, IPath? path)
        {
            var blend = _options.GraphicsOptions.BlendPercentage;
            _context.ProcessPixelRowsAsVector4((row, start) =>
            {
                for (var i = 0; i < row.Length; i++)
                {
                    float x = start.X + i + 0.5f, y = start.Y + 0.5f;
                    if (path is not null && !path.Contains(x, y))
                    {
                        continue;
                    }

                    row[i] = Over(brush.ColourAt(x, y), row[i], blend);
                }
            });
        }

        /// <summary>Source over destination, unpremultiplied.</summary>
        private static Vector4 Over(Vector4 source, Vector4 destination, float blend)
        {
            var a = source.W * blend;
            var outAlpha = a + destination.W * (1 - a);
            if (outAlpha <= 0)
            {
                return Vector4.Zero;
            }

            var rgb = (new Vector3(source.X, source.Y, source.Z) * a + new Vector3(destination.X, destination.Y, destination.Z) * destination.W * (1 - a)) / outAlpha;
            return new Vector4(rgb, outAlpha);
        }
    }
}
