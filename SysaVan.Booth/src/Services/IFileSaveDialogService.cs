namespace SysaVan.Booth.Services;

/// <summary>Asks the operator where to save a file; null when the dialog is cancelled.</summary>
public interface IFileSaveDialogService
{
    string? PromptForSavePath(string suggestedFileName, string filter);
}
