namespace SysaVan.Booth.Services.Export;

/// <summary>How a copy stands, for the list in Export: where it is and how much is still to go.</summary>
public sealed record FolderCopyStatus(string EventId, FolderCopy Copy, FolderCopyState State, int Waiting)
{
    /// <summary>
    /// Any state not matched above reads as failed, so a new state added to the enum shows as a
    /// failure until it gets its own text here.
    /// </summary>
    public string StateText => State switch
    {
        FolderCopyState.UpToDate => "Up to date",
        FolderCopyState.Copying => $"{Waiting} to go",
        FolderCopyState.FolderGone => $"Can't reach the folder · {Waiting} waiting",
        _ => $"{Waiting} couldn't be copied",
    };

    /// <summary>Whether the row says something needs a look: the folder can't be reached, or a copy failed.</summary>
    public bool IsWarning => State is FolderCopyState.FolderGone or FolderCopyState.Failed;
}
