using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace SysaVan.Booth.Services.Compositing;

/// <summary>
/// Brightens a dim burst. The lift is measured on the first frame it sees and the same lift goes
/// on every later frame, so the frames of one burst never flicker against each other.
/// </summary>
internal sealed class BurstLift
{
    /// <summary>The mean brightness (0-1) a dim first frame is lifted toward.</summary>
    private const float Target = 0.45f;

    /// <summary>The most a frame is brightened, so a near-black frame does not turn to noise.</summary>
    private const float MaxGain = 1.6f;

    private float? _gain;

    public void Apply(Image<Rgba32> frame)
    {
        var gain = _gain ??= GainFor(frame);
        if (gain > 1)
        {
            frame.Mutate(c => c.Brightness(gain));
        }
    }

    /// <summary>Never below 1: a bright frame is left as it is.</summary>
    private static float GainFor(Image<Rgba32> frame)
    {
        double sum = 0;
        for (var y = 0; y < frame.Height; y++)
        {
            for (var x = 0; x < frame.Width; x++)
            {
                var p = frame[x, y];
                sum += 0.2126 * p.R + 0.7152 * p.G + 0.0722 * p.B;
            }
        }

        var mean = (float)(sum / (255.0 * frame.Width * frame.Height));
        return mean <= 0 ? MaxGain : Math.Clamp(Target / mean, 1, MaxGain);
    }
}
