namespace SysaVan.Booth.Services.Storage;

/// <summary>
/// Wire-format strings used in the <c>carryover_queue.kind</c> SQLite column.
/// Keep these as string constants (rather than enum ordinals) so the on-disk values stay
/// stable across enum reorderings.
/// </summary>
public static class CarryoverKindWire
{
    public const string Upload  = "upload";
    public const string Share   = "share";
    public const string Print   = "print";
    public const string Variant = "variant";

    /// <summary>
    /// Throws for any value outside the four named members, such as a cast integer, so an unmapped
    /// kind is never written to the kind column.
    /// </summary>
    public static string ToWire(CarryoverKind kind) => kind switch
    {
        CarryoverKind.Upload  => Upload,
        CarryoverKind.Share   => Share,
        CarryoverKind.Print   => Print,
        CarryoverKind.Variant => Variant,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown carry-over queue kind"),
    };

    /// <summary>
    /// Returns false instead of throwing, so callers choose how to handle an unknown stored kind.
    /// </summary>
    public static bool TryFromWire(string wire, out CarryoverKind kind)
    {
        switch (wire)
        {
            case Upload:  kind = CarryoverKind.Upload;  return true;
            case Share:   kind = CarryoverKind.Share;   return true;
            case Print:   kind = CarryoverKind.Print;   return true;
            case Variant: kind = CarryoverKind.Variant; return true;
            // On false the out value is Upload only to satisfy the out contract; callers must not
            // use it.
            default:      kind = CarryoverKind.Upload;  return false;
        }
    }
}
