using System.Text.RegularExpressions;
using SysaVan.Booth.Services.Capture.NewDesigns;
using SysaVan.Booth.Services.Storage;
using SysaVan.Booth.Services.Variants;

namespace SysaVan.Booth.Services.Export;

/// <summary>One file to copy, and where it goes on the stick.</summary>
/// <remarks>
/// <para><see cref="Kind"/> picks its folder; <see cref="AlsoAs"/> is a second kind whose tickbox also asks for it, so
/// it's copied once either way.</para>
/// <para><see cref="LedgerKey"/>: the key the file is recorded under, when that isn't its path.</para>
/// </remarks>
public sealed record ExportFile(
    string Source,
    ExportKind Kind,
    ExportKind? AlsoAs = null,
    string? LedgerKey = null)
{
    /// <summary><see cref="LedgerKey"/>, falling back to <see cref="Source"/>.</summary>
    public string Ledger => LedgerKey ?? Source;

    /// <summary>
    /// True when either the main kind or the secondary kind is among those ticked, so a file is
    /// listed once even if both are.
    /// </summary>
    public bool IsIn(IReadOnlyCollection<ExportKind> kinds) => kinds.Contains(Kind) || (AlsoAs is { } a && kinds.Contains(a));
}

/// <summary>
/// <para>
/// Which of one event's files are on offer to copy: file rows from
/// <see cref="IUploadQueueRepository.ListForExport"/> by their kind, the raw originals under <c>originals\</c>, the new
/// design files, and AI variants from
/// <see cref="IVariantMediaRepository.ListLatestPerParentByEventScopedToWatchFolder"/>.
/// </para>
/// <para>
/// Removed rows drop their session's originals and new design files, and a removed new design file drops itself.
/// </para>
/// </summary>
public static partial class EventExportPlan
{
    /// <summary>A capture's file name: group 1 is the session, group 2 the kind.</summary>
    [GeneratedRegex(@"^(PS_\d{8}-\d{6}_.+?)_(print|single|gif|boomerang|video|slowmo|original)(-\d+)?(?: \(new design(?: \d+)?\))?\.[^.]+$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex CaptureFileName();

    public static IReadOnlyList<ExportFile> For(
        string watchFolder,
        IReadOnlyList<ExportableFile> files,
        IEnumerable<VariantMediaRow> aiPhotos,
        IReadOnlySet<ExportKind> kinds)
    {
        ArgumentException.ThrowIfNullOrEmpty(watchFolder);
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(aiPhotos);
        ArgumentNullException.ThrowIfNull(kinds);

        var plan = new List<ExportFile>();

        // Sessions with a removed capture. The session is in the name, so this reads names, not contents.
        var removedSessions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Removed files under the new design folder, by full path. Windows paths are case-insensitive.
        var removedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (ExportableFile file in files)
        {
            // New design rows never go into the plan directly; they are read from disk later, and
            // their rows only matter for marking files removed.
            if (NewDesign.IsUnder(watchFolder, file.FilePath))
            {
                if (file.Removed)
                    removedFiles.Add(Path.GetFullPath(file.FilePath));
                continue;
            }

            if (file.Removed)
            {
                // A removed capture that isn't a new design file takes its whole session with it.
                if (NewDesign.RoleOf(Path.GetFileName(file.FilePath)) is null
                    && SessionOf(file.FilePath) is { } removedSession)
                    removedSessions.Add(removedSession);

                continue;
            }

            // Rows with an unknown kind or a variant other than guest edits yield null and are
            // left out.
            if (KindOf(file) is { } kind && kinds.Contains(kind))
                plan.Add(new(file.FilePath, kind));
        }

        // Originals come from the disk, not from the rows, which is why removed sessions must be
        // gathered first.
        if (kinds.Contains(ExportKind.Originals))
            plan.AddRange(RawShots(watchFolder, removedSessions));

        // New design files go with New Designs, and by their role with Prints or Photos too.
        if (kinds.Contains(ExportKind.NewDesigns) || kinds.Contains(ExportKind.Prints) || kinds.Contains(ExportKind.Photos))
            plan.AddRange(NewDesigns(watchFolder, removedSessions, removedFiles).Where(file => file.IsIn(kinds)));

        if (kinds.Contains(ExportKind.AiPhotos))
            plan.AddRange(aiPhotos.Where(static v => !string.IsNullOrEmpty(v.CachePath)).Select(static v => new ExportFile(v.CachePath, ExportKind.AiPhotos)));

        return plan;
    }

    internal static ExportKind? KindOf(ExportableFile file) => file.VariantType switch
    {
        "guest_edit" => ExportKind.GuestEdits,
        not null => null,
        null => file.CaptureKind switch
        {
            null or "" or "single" => ExportKind.Photos,
            "print" => ExportKind.Prints,
            "gif" or "boomerang" => ExportKind.Gifs,
            "video" or "slowmo" => ExportKind.Videos,

            // Kinds it doesn't know aren't exported.
            _ => null,
        },
    };

    /// <summary>The session the file belongs to, from a capture's name — or <see langword="null"/> when it doesn't say.</summary>
    internal static string? SessionOf(string path)
    {
        Match match = CaptureFileName().Match(Path.GetFileName(path));
        // Names that don't match the capture pattern give no session, so they can't be dropped as
        // part of a removed session.
        return match.Success ? match.Groups[1].Value : null;
    }

    /// <summary>The raw originals, one folder per session under <c>originals\</c>.</summary>
    /// <remarks>
    /// Sorted, so the stick is the same one every time — <c>Directory.EnumerateFiles</c>'s order comes straight off
    /// whichever disk holds the capture folder, and nothing sorts it.
    /// </remarks>
    private static IEnumerable<ExportFile> RawShots(string watchFolder, HashSet<string> removedSessions)
    {
        string folder = Path.Combine(watchFolder, "originals");

        var originals = new List<string>();
        try
        {
            if (!Directory.Exists(folder))
                return [];
            // Only one level of session folders is read; files directly under originals or deeper
            // are ignored.
            foreach (string sub in Directory.EnumerateDirectories(folder))
                foreach (string path in Directory.EnumerateFiles(sub))
                    if (CaptureFileName().Match(Path.GetFileName(path)) is { Success: true } match
                        && string.Equals(match.Groups[2].Value, "original", StringComparison.OrdinalIgnoreCase)
                        && !removedSessions.Contains(match.Groups[1].Value))
                        originals.Add(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }

        originals.Sort(StringComparer.OrdinalIgnoreCase);
        return originals.Select(static s => new ExportFile(s, ExportKind.Originals));
    }

    private static List<ExportFile> NewDesigns(string watchFolder, HashSet<string> removedSessions, HashSet<string> removedFiles)
    {
        string folder = NewDesign.FolderOf(watchFolder);
        var designs = new List<ExportFile>();
        try
        {
            if (!Directory.Exists(folder))
                return designs;
            foreach (string path in Directory.EnumerateFiles(folder))
            {
                // A file needs both a new design role and a readable session; anything else in the
                // folder is skipped.
                if (NewDesign.RoleOf(Path.GetFileName(path)) is not { } role || SessionOf(path) is not { } session
                    || removedSessions.Contains(session) || removedFiles.Contains(Path.GetFullPath(path)))
                    continue;

                // Any role other than "print" counts as a photo.
                var kind = role == "print" ? ExportKind.Prints : ExportKind.Photos;
                // Recorded under its version rather than its path.
                designs.Add(new(path, ExportKind.NewDesigns, AlsoAs: kind, LedgerKey: NewDesign.VersionOf(path)));
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }

        // Sorted by path for the same repeatable order as the originals.
        designs.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.Source, b.Source));
        return designs;
    }
}

/// <summary>
/// The two queries a stick run needs, glued: <see cref="EventExportPlan"/>'s rule over
/// <see cref="IUploadQueueRepository.ListForExport"/>'s rows and
/// <see cref="IVariantMediaRepository.ListLatestPerParentByEventScopedToWatchFolder"/>'s.
/// </summary>
public sealed class EventExportSource
{
    private readonly IUploadQueueRepository _uploads;
    private readonly IVariantMediaRepository _variants;

    public EventExportSource(IUploadQueueRepository uploads, IVariantMediaRepository variants)
    {
        _uploads = uploads;
        _variants = variants;
    }

    public IReadOnlyList<ExportFile> Plan(string eventId, string watchFolder, IReadOnlySet<ExportKind> kinds)
        => EventExportPlan.For(watchFolder, _uploads.ListForExport(eventId),
            _variants.ListLatestPerParentByEventScopedToWatchFolder(eventId, watchFolder), kinds);
}
