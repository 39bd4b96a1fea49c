namespace SysaVan.Booth.Services.LocalMediaKey;

/// <summary>
/// Probes a local video file for its <b>display</b> (post-rotation)
/// dimensions. Real impl is <see cref="FfprobeDimensionExtractor"/>.
/// </summary>
/// <remarks>
/// <see cref="InspectAsync"/> is the richer shape: display dims PLUS the
/// container-open refusal reason in <see cref="VideoProbe.CantOpen"/>.
/// </remarks>
public interface IFfprobeDimensionExtractor
{
    /// <summary>
    /// Returns display dims; (0, 0) means the probe failed or found no usable video stream.
    /// </summary>
    Task<(int Width, int Height)> ProbeAsync(
        string sourceFilePath,
        CancellationToken ct);

    /// <summary>
    /// Display dims + the structured reason ffprobe refused to open the
    /// container (null when it opened). Implementations that only provide
    /// <see cref="ProbeAsync"/> inherit a default that awaits it and
    /// leaves the reason null.
    /// </summary>
    Task<VideoProbe> InspectAsync(string sourceFilePath, CancellationToken ct)
        => InspectDefaultAsync(this, sourceFilePath, ct);

    internal static Task<VideoProbe> InspectDefaultAsync(
        IFfprobeDimensionExtractor source, string sourceFilePath, CancellationToken ct)
        => source.InspectDefaultAsyncImpl(sourceFilePath, ct);

    /// <summary>
    /// Adapter for implementations with only ProbeAsync: the dims are copied over and CantOpen is
    /// always left null.
    /// </summary>
    internal async Task<VideoProbe> InspectDefaultAsyncImpl(string sourceFilePath, CancellationToken ct)
    {
        var d = await ProbeAsync(sourceFilePath, ct).ConfigureAwait(false);
        return new VideoProbe(d.Width, d.Height);
    }
}

/// <summary>Display dims + the open verdict.</summary>
public readonly record struct VideoProbe(int Width, int Height, string? CantOpen = null);
