namespace SysaVan.Booth.Services.Compositing;

/// <summary>Which cut a recorded clip is made into.</summary>
public enum VideoClipPurpose
{
    Video,
    Slowmo,
    Boomerang,
}

/// <summary>Turns a recorded clip into its share MP4 (VideoClipComposer).</summary>
public interface IVideoClipComposer
{
    Task<VideoClipResult> ComposeClipAsync(VideoClipRequest request, string outputPath, CancellationToken ct);
}
