namespace SysaVan.Booth.Services.Export;

/// <summary>A kind of file an event makes; each goes in its own folder (<see cref="ExportKinds.FolderName"/>).</summary>
public enum ExportKind
{
    Originals,
    Prints,
    Photos,
    NewDesigns,
    Gifs,
    Videos,
    GuestEdits,
    AiPhotos,
}

/// <summary>How a folder copy stands (<see cref="FolderCopyStatus"/>).</summary>
public enum FolderCopyState
{
    UpToDate,
    Copying,
    FolderGone,
    Failed,
}

/// <summary>Which folders each event copies itself into (FolderCopies).</summary>
public interface IFolderCopies
{
    /// <summary>Raised with the event id whose copies changed.</summary>
    event EventHandler<string>? Changed;

    IReadOnlyList<FolderCopy> CopiesOf(string eventId);
    FolderCopy Add(string eventId, string folder, IReadOnlyList<ExportKind> kinds, IEnumerable<string>? alreadyCopied);
    void StopCopy(string eventId, string copyId);
    FolderCopyLedger LedgerOf(string eventId, FolderCopy copy);
}

/// <summary>How the running event's folder copies stand (FolderCopyService).</summary>
public interface IFolderCopyStatuses
{
    IReadOnlyList<FolderCopyStatus> Current { get; }
    event EventHandler? Changed;
}
