namespace SysaVan.Booth.Services.Carryover;

/// <summary>
/// What is still unfinished after a shutdown was cut short.
/// </summary>
/// <remarks>
/// Counted, not listed: whether there is "anything" left is the one question
/// shutdown needs answered.
/// </remarks>
public sealed record UnfinishedWork(int Uploads, int Shares, int Prints, int Events)
{
    /// <summary>Whether there is nothing at all left to carry.</summary>
    public bool IsEmpty => Uploads + Shares + Prints == 0;
}
