namespace SysaVan.Booth.Services;

/// <summary>Opens a folder in the desktop's file browser (ExplorerFolderLauncher).</summary>
public interface IFolderLauncher
{
    void OpenFolder(string path);
}
