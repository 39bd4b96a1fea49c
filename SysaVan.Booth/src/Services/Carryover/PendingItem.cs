namespace SysaVan.Booth.Services.Carryover;

/// <summary>One row of the carryover queue, in the words the screen shows.</summary>
/// <param name="Kind">Which group carries it.</param>
/// <param name="FileName">What it is called, as the screen shows it.</param>
/// <param name="Destination">What the screen calls where it is going.</param>
/// <param name="StatusLabel">The display-ready status label, for binding.</param>
/// <param name="IsFailed">An attention item, as opposed to one still waiting.</param>
public sealed record PendingItem(
    CarryoverItemKind Kind,
    string FileName,
    string Destination,
    string StatusLabel,
    bool IsFailed)
{
    /// <summary>
    /// Shows the same three words as the screen, so a logged row reads like the one shown.
    /// </summary>
    public override string ToString() => $"{FileName}, {Destination}, {StatusLabel}";
}
