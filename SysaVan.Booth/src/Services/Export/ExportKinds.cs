namespace SysaVan.Booth.Services.Export;

/// <summary>
/// The kinds of export file an event makes. <see cref="EventExporter"/> writes every
/// kind; a folder copy chooses which of them to take (<see cref="FolderCopy.Kinds"/>).
/// </summary>
public static class ExportKinds
{
    /// <summary>
    /// Every kind, in the order the filter panel lists them.
    /// </summary>
    public static IReadOnlyList<ExportKind> All { get; } =
    [
        ExportKind.Originals,
        ExportKind.Prints,
        ExportKind.Photos,
        ExportKind.NewDesigns,
        ExportKind.Gifs,
        ExportKind.Videos,
        ExportKind.GuestEdits,
        ExportKind.AiPhotos,
    ];

    /// <summary>
    /// <see cref="All"/> without <see cref="ExportKind.NewDesigns"/> and
    /// <see cref="ExportKind.Videos"/>: the kinds a folder copy can take.
    /// </summary>
    public static IReadOnlyList<ExportKind> Copyable { get; } =
        [..All.Where(kind => kind is not (ExportKind.NewDesigns or ExportKind.Videos))];

    /// <summary>
    /// The kind's short name. "GIFs and boomerangs" is what <see cref="Label"/> shows,
    /// so it shortens to "GIFs" here.
    /// </summary>
    public static string FolderName(ExportKind kind) => kind switch
    {
        ExportKind.Originals => "Originals",
        ExportKind.Prints => "Prints",
        ExportKind.Photos => "Photos",
        ExportKind.NewDesigns => "New designs",
        ExportKind.Gifs => "GIFs",
        ExportKind.Videos => "Videos",
        ExportKind.GuestEdits => "Guest edits",
        ExportKind.AiPhotos => "AI photos",
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
    };

    /// <summary>
    /// The name the filter panel shows; only GIFs read differently from the short name, so every
    /// other kind falls through to it.
    /// </summary>
    public static string Label(ExportKind kind) => kind switch
    {
        ExportKind.Gifs => "GIFs & boomerangs",
        _ => FolderName(kind),
    };
}
