/*
 * Opens journals the way the App does: migrations up to the attachment data version, the
 * screenshot backfill, then the rest. Checks that a fresh journal reaches the latest version with
 * its seeded rows readable through the repositories, and that a journal from a newer build is
 * refused.
 */
using Microsoft.Data.Sqlite;
using TradingJournal.Data;
using TradingJournal.Data.Migrations;
using TradingJournal.Data.Repositories;

namespace TradingJournal.Tests.Data;

public sealed class MigrationTests : IDisposable
{
    private const int AttachmentDataVersion = 21;

    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder and journal file.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("journal-").FullName;
    private readonly MigrationRunner _runner = new();

    public void Dispose()
    {
        // Pooled connections would keep the database file open, so the pools are cleared before
        // the folder is deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_directory, true);
    }

    [Fact]
    public void FreshJournalMigratesToTheLatestVersion()
    {
        var factory = new SqliteConnectionFactory(Path.Combine(_directory, "journal.db"));

        using (var connection = factory.Open())
        {
            // MigrateTo returns the version it reached, which must be exactly the attachment data
            // version.
            Assert.Equal(AttachmentDataVersion, _runner.MigrateTo(connection, AttachmentDataVersion));
        }

        // The second argument turns image bytes into a thumbnail, here unchanged. The backfill
        // must run between the two migration steps.
        new AttachmentBackfill(factory, bytes => bytes).Run();

        using var final = factory.Open();
        // Migrate returns the version reached, and reading the stored version back must agree with
        // it.
        Assert.Equal(_runner.LatestVersion, _runner.Migrate(final));
        Assert.Equal(_runner.LatestVersion, MigrationRunner.GetCurrentVersion(final));
    }

    [Fact]
    public void SeededRowsReadBackThroughTheRepositories()
    {
        var factory = new SqliteConnectionFactory(Path.Combine(_directory, "journal.db"));
        using (var connection = factory.Open())
        {
            _runner.Migrate(connection);
        }

        var account = new AccountRepository(factory).GetDefault();
        // Migrating also seeds a default account, its tag rules, tag groups, insight rules,
        // instruments and two built-in import profiles.
        Assert.Equal(AccountSeeder.RuleCount, new TagRuleRepository(factory).GetAll(account.Id).Count);
        Assert.Equal(4, new TagGroupRepository(factory).GetAll().Count);
        Assert.Equal(8, new InsightRuleRepository(factory).GetAll().Count);
        Assert.Contains(new InstrumentRepository(factory).GetActive(), instrument => instrument.Symbol == "ES");
        Assert.Equal(2, new ImportProfileRepository(factory).GetAll().Count(profile => profile.IsBuiltin));
    }

    [Fact]
    public void JournalFromANewerBuildIsRefused()
    {
        var factory = new SqliteConnectionFactory(Path.Combine(_directory, "journal.db"));
        using var connection = factory.Open();
        using (var command = connection.CreateCommand())
        {
            command.CommandText = $"PRAGMA user_version = {_runner.LatestVersion + 1};";
            command.ExecuteNonQuery();
        }

        // Migrate throws rather than touching the journal, and the exception carries the version
        // it found.
        var error = Assert.Throws<JournalNewerThanBuildException>(() => _runner.Migrate(connection));
        Assert.Equal(_runner.LatestVersion + 1, error.JournalVersion);
    }
}
