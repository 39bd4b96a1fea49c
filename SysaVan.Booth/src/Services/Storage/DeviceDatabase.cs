using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace SysaVan.Booth.Services.Storage;

/// <summary>
/// The booth's database, <c>&lt;data&gt;/sysavan.db</c>. <see cref="Open"/> creates the file
/// when missing and brings its schema to <see cref="SchemaMigrator.HeadVersion"/> before any
/// repository uses it.
/// </summary>
public sealed class DeviceDatabase : IDeviceDatabase
{
    public const string FileName = "sysavan.db";

    private readonly string _connectionString;

    private DeviceDatabase(string path)
    {
        DatabasePath = path;
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWriteCreate,
            // Several hosted services write at once; a busy database waits instead of failing.
            DefaultTimeout = 30,
        }.ToString();
    }

    public string DatabasePath { get; }

    public static DeviceDatabase Open(IAppPaths paths, ILogger<DeviceDatabase> log, ILogger<SchemaMigrator> migratorLog)
    {
        Directory.CreateDirectory(paths.DataDirectory);
        var db = new DeviceDatabase(Path.Combine(paths.DataDirectory, FileName));
        log.LogInformation("Opening database {Path}", db.DatabasePath);
        using (var connection = db.OpenConnection())
        {
            // WAL lets readers (the guest server, the UI) go on while a queue writes.
            using (var wal = connection.CreateCommand())
            {
                wal.CommandText = "PRAGMA journal_mode = WAL;";
                wal.ExecuteNonQuery();
            }
            new SchemaMigrator(migratorLog).Migrate(connection);
        }
        return db;
    }

    public SqliteConnection OpenConnection()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }
}
