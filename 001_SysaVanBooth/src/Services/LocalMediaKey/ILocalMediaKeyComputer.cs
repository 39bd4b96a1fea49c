namespace SysaVan.Booth.Services.LocalMediaKey;

/// <summary>Keys a watch-folder file (<see cref="LocalMediaKeyComputer"/>).</summary>
public interface ILocalMediaKeyComputer
{
    Task<LocalMediaKeyResult> ComputeAsync(string filePath, string watchFolderRoot, CancellationToken cancellationToken);
}
