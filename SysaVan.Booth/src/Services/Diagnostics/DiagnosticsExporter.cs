using System.IO.Compression;

namespace SysaVan.Booth.Services.Diagnostics;

/// <summary>Packs the booth's logs into one zip the operator can send to support.</summary>
public interface IDiagnosticsExporter
{
    Task<DiagnosticsExportResult> ExportAsync(string zipPath, CancellationToken ct);
}

public sealed class DiagnosticsExporter : IDiagnosticsExporter
{
    private readonly IAppPaths _paths;

    public DiagnosticsExporter(IAppPaths paths) => _paths = paths;

    /// <summary>Every file of the logs folder, read shared because the running log is still open.</summary>
    public Task<DiagnosticsExportResult> ExportAsync(string zipPath, CancellationToken ct) => Task.Run<DiagnosticsExportResult>(() =>
    {
        try
        {
            using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                foreach (var file in Directory.Exists(_paths.LogsDirectory) ? Directory.GetFiles(_paths.LogsDirectory) : [])
                {
                    ct.ThrowIfCancellationRequested();
                    using var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    using var entry = zip.CreateEntry(Path.GetFileName(file), CompressionLevel.Optimal).Open();
                    source.CopyTo(entry);
                }
            }

            return new DiagnosticsExportResult.Ok(zipPath, new FileInfo(zipPath).Length);
        }
        catch (OperationCanceledException)
        {
            File.Delete(zipPath);
            return new DiagnosticsExportResult.Cancelled();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new DiagnosticsExportResult.Failed(ex.Message);
        }
    }, CancellationToken.None);
}
