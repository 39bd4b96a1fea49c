namespace SysaVan.Booth.Services.Storage;

/// <summary>
/// Maps the SQLite <c>event_session.status TEXT NOT NULL</c> column to a typed value.
/// Storage uses the lowercase invariant-culture wire form (<see cref="Active"/> /
/// <see cref="Stopped"/>) so the on-disk values stay stable across enum reorderings.
/// </summary>
internal static class EventSessionStatusWire
{
    /// <summary>
    /// These strings are the stored column values; renaming one strands existing rows, which
    /// FromWire would then reject.
    /// </summary>
    public const string Active = "active";
    /// <summary>
    /// Matching is ordinal and case-sensitive, so only the exact lowercase form decodes.
    /// </summary>
    public const string Stopped = "stopped";

    /// <summary>
    /// Decodes the SQLite wire string to its typed value. Throws on unknown wire so a
    /// future migration that adds a status cannot silently project to a stale default.
    /// </summary>
    public static EventSessionStatus FromWire(string wire) => wire switch
    {
        Active => EventSessionStatus.Active,
        Stopped => EventSessionStatus.Stopped,
        _ => throw new InvalidOperationException(
            $"Unknown event_session.status wire value '{wire}'"),
    };
}
