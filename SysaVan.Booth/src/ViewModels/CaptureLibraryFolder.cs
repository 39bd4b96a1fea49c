namespace SysaVan.Booth.ViewModels;

/// <summary>
/// Where a capture event keeps its photos: the event's last folder when it still exists, else
/// "&lt;library&gt;/&lt;yyyy-MM-dd&gt; &lt;event name&gt;" under the library root (Pictures\SysaVan by default).
/// </summary>
public static class CaptureLibraryFolder
{
    public static string RootOf(string? libraryRoot) => string.IsNullOrWhiteSpace(libraryRoot)
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "SysaVan")
        : libraryRoot;

    public static string Resolve(string? lastFolder, string root, DateOnly eventDate, string eventName, Func<string, bool> exists)
    {
        if (!string.IsNullOrEmpty(lastFolder) && exists(lastFolder)) return lastFolder;
        // Characters Windows refuses in a folder name become spaces.
        var name = string.Join(" ", eventName.Split(Path.GetInvalidFileNameChars().Concat(['<', '>', ':', '"', '/', '\\', '|', '?', '*']).ToArray(),
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        return Path.Combine(root, $"{eventDate:yyyy-MM-dd} {name}".TrimEnd());
    }
}
