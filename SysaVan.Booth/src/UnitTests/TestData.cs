/*
 * Gives each test its own empty data folder under the temp directory, with the app's paths rooted
 * there. The database opens the same way the app opens it, and disposing the object deletes the
 * folder again.
 */
using Microsoft.Extensions.Logging.Abstractions;
using SysaVan.Booth.Services;
using SysaVan.Booth.Services.Storage;

namespace SysaVan.Booth.UnitTests;

/// <summary>A throw-away data folder, opened as the app opens it.</summary>
internal sealed class TestData : IDisposable
{
    public TestData()
    {
        Root = Path.Combine(Path.GetTempPath(), "sysavan-tests-" + Guid.NewGuid().ToString("N"));
        Paths = new AppPaths(Root);
    }

    public string Root { get; }
    public AppPaths Paths { get; }

    public IDeviceDatabase OpenDatabase() => DeviceDatabase.Open(
        Paths, NullLogger<DeviceDatabase>.Instance, NullLogger<SchemaMigrator>.Instance);

    public void Dispose()
    {
        // Pooled SQLite connections can keep the database files open, so the pools are cleared
        // before the folder is deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(Root, recursive: true);
    }
}
