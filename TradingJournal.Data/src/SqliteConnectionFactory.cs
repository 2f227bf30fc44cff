/*
 * Opens connections to one absolute SQLite path with foreign keys enforced, creating the file and
 * its folder when missing and switching each connection to WAL mode. CheckpointAndRelease opens
 * its own connection to fold the WAL into the main file, then clears every connection pool.
 */
using Microsoft.Data.Sqlite;
using TradingJournal.Data.Repositories;

namespace TradingJournal.Data;

public sealed class SqliteConnectionFactory
{
    private readonly string _connectionString;

    static SqliteConnectionFactory()
    {
        // Dapper type handlers must be registered before any repository query runs.
        DapperTypeHandlers.EnsureRegistered();
    }

    public SqliteConnectionFactory(string databasePath)
    {
        // A null or blank path throws, and a relative path resolves against the current directory
        // when the factory is constructed.
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);

        DatabasePath = Path.GetFullPath(databasePath);
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = DatabasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            ForeignKeys = true
        }.ToString();
    }

    public string DatabasePath { get; }

    public static SqliteConnectionFactory Default() => new(DbPathResolver.DefaultDatabasePath);

    public SqliteConnection Open()
    {
        var directory = Path.GetDirectoryName(DatabasePath);
        if (!string.IsNullOrEmpty(directory))
        {
            // ReadWriteCreate creates a missing file but not missing folders.
            Directory.CreateDirectory(directory);
        }

        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        try
        {
            // Applied on every open so the database is always in WAL journal mode.
            Execute(connection, "PRAGMA journal_mode = WAL;");
        }
        catch
        {
            connection.Dispose();
            throw;
        }
        return connection;
    }

    // Flushes the WAL into the main .db and drops pooled handles so the
    // files can be swapped on the next open.
    public void CheckpointAndRelease()
    {
        using (var connection = Open())
        {
            // TRUNCATE merges the WAL into the main file and resets it to zero bytes.
            Execute(connection, "PRAGMA wal_checkpoint(TRUNCATE);");
        }

        // ClearAllPools affects every pool in the process, not only this database's.
        SqliteConnection.ClearAllPools();
    }

    private static void Execute(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }
}
