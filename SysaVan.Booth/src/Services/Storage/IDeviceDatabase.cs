using Microsoft.Data.Sqlite;

namespace SysaVan.Booth.Services.Storage;

/// <summary>The booth's local SQLite database; each caller opens, uses and disposes its own connection.</summary>
public interface IDeviceDatabase
{
    string DatabasePath { get; }

    /// <summary>An open connection; the caller disposes it.</summary>
    SqliteConnection OpenConnection();
}
