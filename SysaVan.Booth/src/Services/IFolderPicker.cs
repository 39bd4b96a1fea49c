namespace SysaVan.Booth.Services;

/// <summary>Asks the operator for a folder; null when the dialog is cancelled.</summary>
public interface IFolderPicker
{
    string? PickFolder(string? initialDirectory, string title);
}
