namespace SysaVan.Booth.Services.Capture.NewDesigns;

/// <summary>Makes the new-design copies (the New design window's view model).</summary>
public interface INewDesignMaker
{
    /// <summary>The gallery photo as one of ours, or null when it isn't a capture's print or single.</summary>
    NewDesignPhoto PhotoOf(string eventId, string localMediaKey, string filePath);

    IReadOnlySet<string> RemovedSessions(string eventId);

    bool IsRemoved(NewDesignPhoto photo, IReadOnlySet<string> removed);

    Task<NewDesignStyleResult> StyleAsync(string eventId, CancellationToken ct = default);

    Task<NewDesignComposed> ComposeAsync(string watchFolder, NewDesignPhoto photo, NewDesignStyle style, CancellationToken ct = default);

    Task<string> SaveAsync(string eventId, string watchFolder, NewDesignPhoto photo, byte[] jpeg, CancellationToken ct);
}
