using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace TradingJournal.Data.Migrations;

/// <summary>
/// Brings a journal database up to the schema this build knows, applying embedded migrations in
/// order. Version tracking is SQLite's integer <c>user_version</c>; each migration's file name
/// carries its version (<c>NNNN_name.sql</c>).
/// </summary>
/// <remarks>
/// A migration that contains the foreign-keys-off marker runs under
/// <see cref="ApplyWithForeignKeysOff"/>, which commits only when <c>PRAGMA foreign_key_check</c>
/// finds nothing, and rolls back with an account of the offending rows otherwise. All other
/// migrations run in an ordinary transaction.
/// </remarks>
public sealed partial class MigrationRunner
{
    /// <summary>
    /// Manifest resource names begin with this prefix; the remainder is the file name that is
    /// matched against the NNNN_name.sql pattern.
    /// </summary>
    private const string ResourcePrefix = "TradingJournal.Data.Migrations.";

    /// <summary>
    /// This check runs only on the ordinary path in ApplyInTransaction.
    /// </summary>
    private const int TagNormalizationMigrationVersion = 4;

    /// <summary>
    /// Sorted ascending with unique versions, so the last entry is the latest version.
    /// </summary>
    private readonly IReadOnlyList<Migration> _migrations;

    /// <summary>Creates a runner over the migrations embedded in the data assembly.</summary>
    public MigrationRunner()
        : this(Read(typeof(MigrationRunner).Assembly))
    {
    }

    /// <summary>
    /// Lets a caller supply its own migrations, which go through the same sort and duplicate check.
    /// </summary>
    internal MigrationRunner(IEnumerable<Migration> migrations)
    {
        ArgumentNullException.ThrowIfNull(migrations);

        _migrations = Order(migrations.ToList());
    }

    /// <summary>The schema version this build expects the database to reach.</summary>
    public int LatestVersion => _migrations.Count == 0 ? 0 : _migrations[^1].Version;

    /// <summary>Returns the connection's schema version (<c>0</c> for a fresh database).</summary>
    public static int GetCurrentVersion(SqliteConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);

        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA user_version;";
        // Microsoft.Data.Sqlite returns user_version as a 64-bit integer, which is narrowed to int
        // here; a fresh database reports 0.
        return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Applies every pending migration. Each migration is stamped with its version inside the
    /// same transaction as its SQL, so a migration either applies in full or not at all.
    /// </summary>
    /// <returns>The schema version after migration.</returns>
    public int Migrate(SqliteConnection connection)
    {
        // A target of int.MaxValue means no pending migration is held back.
        return MigrateTo(connection, int.MaxValue);
    }

    /// <summary>
    /// Applies pending migrations up to and including <paramref name="targetVersion"/>.
    /// The public <see cref="Migrate(SqliteConnection)"/> applies everything.
    /// </summary>
    /// <returns>The schema version after migration.</returns>
    public int MigrateTo(SqliteConnection connection, int targetVersion)
    {
        ArgumentNullException.ThrowIfNull(connection);

        var current = GetCurrentVersion(connection);

        // With no migrations, LatestVersion is 0, so any database with a nonzero version is
        // refused.
        if (current > LatestVersion)
        {
            throw new JournalNewerThanBuildException(current, LatestVersion);
        }

        foreach (var migration in _migrations)
        {
            // Example: with migrations 1 to 5, a database at 2 and a target of 3, only 3 is
            // applied and 3 is returned; a target below the current version runs nothing and
            // returns the current version.
            if (migration.Version <= current || migration.Version > targetVersion)
            {
                continue;
            }

            if (migration.RequiresForeignKeysOff)
            {
                ApplyWithForeignKeysOff(connection, migration);
            }
            else
            {
                ApplyInTransaction(connection, migration);
            }

            // Advanced only after the migration has committed; if a migration throws, the
            // exception leaves this method with the earlier migrations already committed.
            current = migration.Version;
        }

        return current;
    }

    private static void ApplyInTransaction(SqliteConnection connection, Migration migration)
    {
        using var transaction = connection.BeginTransaction();

        // Runs inside the transaction and before the SQL, so a clash throws before the schema
        // changes, and disposing the transaction rolls it back.
        if (migration.Version == TagNormalizationMigrationVersion)
        {
            CheckTagNormalizationConflicts(connection, transaction, migration.Name);
        }

        Execute(connection, transaction, migration.Sql);
        // Stamping in the same transaction means the schema can never change while the version
        // stays old.
        Execute(connection, transaction, StampVersion(migration));

        transaction.Commit();
    }

    private static void ApplyWithForeignKeysOff(SqliteConnection connection, Migration migration)
    {
        // foreign_keys must be toggled outside a transaction: it is a no-op inside one.
        Execute(connection, null, "PRAGMA foreign_keys = OFF;");

        try
        {
            Execute(connection, null, "BEGIN IMMEDIATE;");

            try
            {
                Execute(connection, null, migration.Sql);
                // Checked after the SQL and before the version stamp, so when violations are found
                // the rollback leaves user_version unchanged.
                AssertNoForeignKeyViolations(connection, migration.Name);
                Execute(connection, null, StampVersion(migration));
                Execute(connection, null, "COMMIT;");
            }
            catch
            {
                // Rolls back, then rethrows the original exception.
                Rollback(connection);
                throw;
            }
        }
        finally
        {
            // Runs whether the migration committed or failed, so the connection is never left with
            // foreign keys off.
            Execute(connection, null, "PRAGMA foreign_keys = ON;");
        }
    }

    private static string StampVersion(Migration migration) =>
        "PRAGMA user_version = " + migration.Version.ToString(CultureInfo.InvariantCulture) + ";";

    private static void Rollback(SqliteConnection connection)
    {
        try
        {
            // Only SqliteException is swallowed, so the caller's rethrow still reports the
            // original failure.
            Execute(connection, null, "ROLLBACK;");
        }
        catch (SqliteException)
        {
            // The transaction may already have been rolled back by a statement that failed.
        }
    }

    private static void AssertNoForeignKeyViolations(SqliteConnection connection, string migrationName)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA foreign_key_check;";

        using var reader = command.ExecuteReader();

        // foreign_key_check returns one row per violating row, and no rows means the migration may
        // commit.
        if (!reader.HasRows)
        {
            return;
        }

        var report = new StringBuilder();
        report.AppendLine($"Migration '{migrationName}' left dangling references and was rolled back. Offending rows:");

        while (reader.Read())
        {
            // Columns 0 to 2 are the child table, its rowid and the parent table, giving a line
            // such as trades rowid 12 -> no such row in accounts.
            report.AppendLine($"  {reader.GetValue(0)} rowid {reader.GetValue(1)} " +
                              $"-> no such row in {reader.GetValue(2)}");
        }

        // Thrown inside ApplyWithForeignKeysOff's try block, so the migration is rolled back.
        throw new InvalidOperationException(report.ToString());
    }

    private static void CheckTagNormalizationConflicts(SqliteConnection connection, SqliteTransaction? transaction, string migrationName)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Normalises each tag name by removing spaces and the listed punctuation, then
        // lower-casing the result, and reports groups within one tag_group_id that share a
        // normalised name. For example, Break-Out and breakout both become breakout. SQLite's
        // LOWER folds ASCII letters only.
        command.CommandText =
            """
            SELECT tag_group_id,
                   GROUP_CONCAT(id,   ', ') AS conflicting_ids,
                   GROUP_CONCAT(name, ' / ') AS conflicting_names
            FROM (
                SELECT id, tag_group_id, name,
                       LOWER(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(
                       REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(
                       REPLACE(REPLACE(REPLACE(REPLACE(
                           name,
                           ' ', ''), '.', ''), '-', ''), '_', ''), '/', ''), ',', ''),
                           '(', ''), ')', ''), '[', ''), ']', ''), '{', ''), '}', ''),
                           '!', ''), '?', ''), ':', ''), ';', ''), char(39), ''), '"', ''),
                           '+', ''), '=', '')) AS norm_name
                FROM tags
            ) sub
            GROUP BY tag_group_id, norm_name
            HAVING COUNT(*) > 1;
            """;

        using var reader = command.ExecuteReader();

        if (!reader.HasRows)
        {
            return;
        }

        var report = new StringBuilder();
        report.AppendLine($"Migration '{migrationName}' cannot proceed: tags with equivalent normalised names were found. Merge or rename them before upgrading.");
        report.AppendLine("Conflicting rows (resolve these before re-running the migration):");

        while (reader.Read())
        {
            // Each result row becomes name=value pairs, for example tag_group_id=3,
            // conflicting_ids=5, 9, conflicting_names=Break-Out / breakout.
            var values = new string[reader.FieldCount];
            for (var i = 0; i < reader.FieldCount; i++)
            {
                values[i] = $"{reader.GetName(i)}={reader.GetValue(i)}";
            }

            report.AppendLine($"  {string.Join(", ", values)}");
        }

        // Propagates out of ApplyInTransaction before the migration's SQL runs, and the
        // transaction is disposed without committing.
        throw new InvalidOperationException(report.ToString());
    }

    private static void Execute(SqliteConnection connection, SqliteTransaction? transaction, string sql)
    {
        using var command = connection.CreateCommand();
        // In ApplyInTransaction every command must carry the open SqliteTransaction, because
        // Microsoft.Data.Sqlite rejects a command without it while one is pending; on the raw
        // BEGIN path no such object exists, so null is passed.
        command.Transaction = transaction;
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    private static List<Migration> Read(Assembly assembly)
    {
        var migrations = new List<Migration>();

        foreach (var resourceName in assembly.GetManifestResourceNames())
        {
            // Resources outside the prefix or not ending in .sql are skipped, but a matching
            // resource with a malformed name throws instead of being ignored.
            if (!resourceName.StartsWith(ResourcePrefix, StringComparison.Ordinal) ||
                !resourceName.EndsWith(".sql", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var fileName = resourceName[ResourcePrefix.Length..];
            var match = FileNamePattern().Match(fileName);

            if (!match.Success)
            {
                throw new InvalidOperationException(
                    $"Migration resource '{resourceName}' does not follow the NNNN_name.sql convention.");
            }

            // Leading zeros parse away, so 0012_example.sql has version 12; the full file name
            // becomes the migration's Name.
            var version = int.Parse(match.Groups["version"].Value, CultureInfo.InvariantCulture);
            migrations.Add(new Migration(version, fileName, ReadResource(assembly, resourceName)));
        }

        return migrations;
    }

    private static List<Migration> Order(List<Migration> migrations)
    {
        // After sorting, equal versions sit next to each other, so one pass over neighbours finds
        // them; 0003_a.sql and 3_b.sql both have version 3 and throw.
        migrations.Sort((left, right) => left.Version.CompareTo(right.Version));

        for (var i = 1; i < migrations.Count; i++)
        {
            if (migrations[i].Version == migrations[i - 1].Version)
            {
                throw new InvalidOperationException(
                    $"Duplicate migration version {migrations[i].Version}: " +
                    $"'{migrations[i - 1].Name}' and '{migrations[i].Name}'.");
            }
        }

        return migrations;
    }

    private static string ReadResource(Assembly assembly, string resourceName)
    {
        using var stream = assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException($"Migration resource '{resourceName}' could not be opened.");
        // StreamReader reads UTF-8 by default and drops a byte-order mark.
        using var reader = new StreamReader(stream);

        return reader.ReadToEnd();
    }

    /// <summary>
    /// Requires one or more digits, an underscore, at least one more character and a .sql ending,
    /// matched case-insensitively.
    /// </summary>
    [GeneratedRegex(@"^(?<version>\d+)_.+\.sql$", RegexOptions.IgnoreCase)]
    private static partial Regex FileNamePattern();

    internal sealed record Migration(int Version, string Name, string Sql)
    {
        /// <summary>
        /// The marker is itself an SQL comment, so SQLite ignores it when the script runs. The test
        /// is an ordinal substring search, so it matches anywhere in the script, but only in
        /// exactly this case.
        /// </summary>
        internal const string ForeignKeysOffMarker = "-- migration:foreign-keys-off";

        /// <summary>True when the migration's SQL contains the foreign-keys-off marker.</summary>
        public bool RequiresForeignKeysOff =>
            Sql.Contains(ForeignKeysOffMarker, StringComparison.Ordinal);
    }
}
