namespace SysaVan.Booth.Services;

/// <summary>
/// Whole-file writes that readers see either before or after, never half done: the bytes go
/// to a temp file beside the target, which then replaces it.
/// </summary>
public static class AtomicFile
{
    public static Task WriteAllTextAsync(string path, string contents, CancellationToken ct = default)
        => WriteAllBytesAsync(path, System.Text.Encoding.UTF8.GetBytes(contents), ct);

    public static async Task WriteAllBytesAsync(string path, byte[] data, CancellationToken ct = default)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        // The temp name is unique, so two writers never share one temp file; the last move wins.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllBytesAsync(temp, data, ct).ConfigureAwait(false);
            File.Move(temp, path, overwrite: true);
        }
        catch
        {
            try { File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            throw;
        }
    }
}
