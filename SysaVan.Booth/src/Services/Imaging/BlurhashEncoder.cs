/*
 * Computes a blurhash string for an image. The file is loaded as 24-bit RGB, turned upright and
 * shrunk to 64 pixels wide. Encode then sums cosine-weighted linear colours into 12 factors and
 * quantises them into base-83 text. Non-image content types and unreadable files give null instead
 * of throwing.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace SysaVan.Booth.Services.Imaging;

/// <summary>A photo's blurhash, the placeholder guests' phones paint before it loads.</summary>
public interface IBlurhashEncoder
{
    /// <summary>The blurhash of an image file; null for video or a file that doesn't decode.</summary>
    Task<string?> ComputeAsync(string path, string contentType, CancellationToken cancellationToken);
}

/// <summary>
/// Blurhash (4×3 components) over ImageSharp. The photo is shrunk first: the hash keeps only
/// the lowest frequencies, so a small copy gives the same string far faster.
/// </summary>
public sealed class BlurhashEncoder : IBlurhashEncoder
{
    private const int ComponentsX = 4;
    private const int ComponentsY = 3;
    private const int SampleWidth = 64;
    private const string Base83 = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz#$%*+,-.:;=?@[]^_{|}~";

    public async Task<string?> ComputeAsync(string path, string contentType, CancellationToken cancellationToken)
    {
        if (!contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)) return null;
        try
        {
            using var image = await Image.LoadAsync<Rgb24>(path, cancellationToken).ConfigureAwait(false);
            // Passing 0 as the height keeps the aspect ratio, so a 4000×3000 photo becomes 64×48.
            image.Mutate(x => x.AutoOrient().Resize(SampleWidth, 0));
            return Encode(image);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ImageFormatException or UnknownImageFormatException)
        {
            return null;
        }
    }

    internal static string Encode(Image<Rgb24> image)
    {
        int width = image.Width, height = image.Height;
        var factors = new double[ComponentsX * ComponentsY, 3];
        image.ProcessPixelRows(rows =>
        {
            for (var y = 0; y < height; y++)
            {
                var row = rows.GetRowSpan(y);
                for (var x = 0; x < width; x++)
                {
                    double r = ToLinear(row[x].R), g = ToLinear(row[x].G), b = ToLinear(row[x].B);
                    for (var j = 0; j < ComponentsY; j++)
                    for (var i = 0; i < ComponentsX; i++)
                    {
                        // Component k is j·4 + i. For k = 0 (i = j = 0) the basis is 1 everywhere,
                        // so it accumulates the plain sum of each channel.
                        var basis = Math.Cos(Math.PI * i * x / width) * Math.Cos(Math.PI * j * y / height);
                        var k = j * ComponentsX + i;
                        factors[k, 0] += basis * r;
                        factors[k, 1] += basis * g;
                        factors[k, 2] += basis * b;
                    }
                }
            }
        });

        for (var k = 0; k < factors.GetLength(0); k++)
        {
            // Turns the sums into averages: the DC term divides by the pixel count and the AC
            // terms by half of it. For 64×48, the scale is 1/3072 or 2/3072.
            var scale = (k == 0 ? 1.0 : 2.0) / (width * height);
            for (var c = 0; c < 3; c++) factors[k, c] *= scale;
        }

        var hash = new System.Text.StringBuilder();
        // The size flag is 3 + 2·9 = 21, one digit. The full hash is 1 + 1 + 4 + 11·2 = 28
        // characters.
        Append(hash, ComponentsX - 1 + (ComponentsY - 1) * 9, 1);

        double maxAc = 0;
        for (var k = 1; k < factors.GetLength(0); k++)
            for (var c = 0; c < 3; c++) maxAc = Math.Max(maxAc, Math.Abs(factors[k, c]));
        // The largest AC magnitude is rounded into 0..82, and the decoder's maximum is rebuilt
        // from it. For example, maxAc 0.3 gives floor(49.8 − 0.5) = 49, so maximum = 50/166 ≈
        // 0.301.
        var quantisedMax = (int)Math.Clamp(Math.Floor(maxAc * 166 - 0.5), 0, 82);
        var maximum = (quantisedMax + 1) / 166.0;
        Append(hash, quantisedMax, 1);

        // The average colour goes back to 8-bit sRGB and is packed as red, green and blue bytes
        // into four digits.
        Append(hash, (ToSrgb(factors[0, 0]) << 16) + (ToSrgb(factors[0, 1]) << 8) + ToSrgb(factors[0, 2]), 4);
        for (var k = 1; k < factors.GetLength(0); k++)
        {
            // Maps each AC value into 0..18 on a square-root scale relative to maximum, with zero
            // landing at 9. Three channels make at most 19³ − 1 = 6858, which fits in two base-83
            // digits (83² = 6889).
            int Quant(double v) => (int)Math.Clamp(Math.Floor(Math.Sign(v) * Math.Sqrt(Math.Abs(v / maximum)) * 9 + 9.5), 0, 18);
            Append(hash, Quant(factors[k, 0]) * 19 * 19 + Quant(factors[k, 1]) * 19 + Quant(factors[k, 2]), 2);
        }
        return hash.ToString();
    }

    private static double ToLinear(byte value)
    {
        var v = value / 255.0;
        return v <= 0.04045 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
    }

    private static int ToSrgb(double value)
    {
        var v = Math.Clamp(value, 0, 1);
        return v <= 0.0031308 ? (int)(v * 12.92 * 255 + 0.5) : (int)((1.055 * Math.Pow(v, 1 / 2.4) - 0.055) * 255 + 0.5);
    }

    private static void Append(System.Text.StringBuilder hash, int value, int length)
    {
        for (var i = 1; i <= length; i++)
            hash.Append(Base83[value / (int)Math.Pow(83, length - i) % 83]);
    }
}
