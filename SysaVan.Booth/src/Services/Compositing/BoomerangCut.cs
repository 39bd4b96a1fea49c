namespace SysaVan.Booth.Services.Compositing;

/// <summary>
/// The numbers of a boomerang's cut : where its loop starts in the source, what of the
/// source it keeps and how the loop is made of it.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="Skip"/> is where in the source the trimmed loop starts. <see cref="Keep"/> is
/// the source frames the picked span kept, and <see cref="Every"/> the step the span is
/// subsampled at. <see cref="Forward"/> is how many of the subsampled frames the leg up is
/// made of ; the leg back repeats the endpoints only. The loop's length in those frames is
/// 2·<see cref="Forward"/> − 2, and <see cref="Frames"/> is the whole clip handed back.
/// </para>
/// </remarks>
internal sealed record BoomerangCut(int Skip, int Keep, int Every, int Forward, int Frames)
{
    /// <summary>
    /// Frames in one loop ; 0 when the span has no distinct endpoints left.
    /// </summary>
    public int Loop => 2 * Forward - 2;
}
