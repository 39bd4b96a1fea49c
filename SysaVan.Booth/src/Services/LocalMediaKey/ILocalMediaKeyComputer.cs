namespace SysaVan.Booth.Services.LocalMediaKey;

/// <summary>Computes a file's local media key (LocalMediaKeyComputer).</summary>
public interface ILocalMediaKeyComputer
{
    Task<LocalMediaKeyResult> ComputeAsync(string filePath, string watchFolderRoot, CancellationToken cancellationToken);
}
