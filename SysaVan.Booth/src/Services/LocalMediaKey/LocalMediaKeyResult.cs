/*
 * Outcomes of ComputeAsync: Ok carries key, content type, size, dimensions and an optional
 * CantOpen reason; the other variants name the failure.
 */
namespace SysaVan.Booth.Services.LocalMediaKey;

public abstract record LocalMediaKeyResult
{
    public sealed record Ok(string LocalMediaKey, string ContentType, long FileSizeBytes,
                            int Width, int Height, string? CantOpen = null) : LocalMediaKeyResult;
    public sealed record FileNotFound(string FilePath) : LocalMediaKeyResult;
    public sealed record UnsupportedExtension(string Extension) : LocalMediaKeyResult;
    public sealed record IoError(string Message) : LocalMediaKeyResult;
}
