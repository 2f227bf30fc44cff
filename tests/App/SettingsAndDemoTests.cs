/*
 * The app-scoped settings' one-time move out of the journal, the demo journal's
 * generation and recognition, and the journal switches the start honours. Every file lives in a
 * temporary folder of the test's own.
 */
using TradingJournal.App.Demo;
using TradingJournal.App.Settings;
using TradingJournal.App.Updates;
using TradingJournal.Data;
using TradingJournal.Data.Migrations;
using TradingJournal.Data.Repositories;

namespace TradingJournal.Tests.App;

/// <summary>
/// Each instance works in its own temporary folder, which Dispose deletes.
/// </summary>
public sealed class SettingsAndDemoTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("tj-settings-").FullName;

    public void Dispose()
    {
        // Pooled SQLite connections can keep journal files open. Clearing the pools first lets the
        // folder be deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, recursive: true);
    }

    private string InFolder(string name) => Path.Combine(_folder, name);

    /// <summary>
    /// Creates the database file at the name in the folder and migrates it to the current schema.
    /// </summary>
    private SqliteConnectionFactory Journal(string name)
    {
        var factory = new SqliteConnectionFactory(InFolder(name));
        using var connection = factory.Open();
        new MigrationRunner().Migrate(connection);
        return factory;
    }

    [Fact]
    public void The_migration_moves_a_journal_value_once()
    {
        var settings = new AppScopedSettings(InFolder("settings.json"));
        var factory = Journal("journal.db");
        var uiState = new UiStateRepository(factory);
        var appSettings = new AppSettingsRepository(factory);
        var updateSettings = new UpdateSettings(settings, null, "Software\\Selbeno\\Proof");
        uiState.Set("ui.trades.sort", "net:desc");
        appSettings.Set("updates.check_on_startup", "False");

        // The first run copies the journal's sort and update-check values into the app-scoped
        // settings and update settings.
        AppScopedSettingsMigration.Run(settings, uiState, appSettings, updateSettings, new UpdateFeedCache(), isDemoJournal: false);
        uiState.Set("ui.trades.sort", "symbol:asc");
        // The second run must not copy again, so the later "symbol:asc" never reaches the
        // settings.
        AppScopedSettingsMigration.Run(settings, uiState, appSettings, updateSettings, new UpdateFeedCache(), isDemoJournal: false);

        Assert.Equal("net:desc", settings.Get("ui.trades.sort"));
        Assert.False(updateSettings.ReadCheckOnStartup());
    }

    [Fact]
    public void The_demo_journal_is_generated_stamped_and_opened_on_the_next_start()
    {
        var store = new DemoJournalStore(_folder);
        bool restarted = false;

        // Open calls the restart callback after preparing the demo journal.
        DemoJournalLauncher.Open(store, "en", () => restarted = true);
        // With no arguments, the start opens the demo journal that the launcher just stamped.
        var opened = DemoJournalSession.Open([], "en", store);
        var factory = new SqliteConnectionFactory(opened.Path);

        Assert.True(restarted);
        Assert.Equal(store.JournalPath, opened.Path);
        Assert.True(DemoJournalSession.IsDemoJournal(opened.Path, opened.Record, factory));
        Assert.NotEmpty(new TradeRepository(factory).GetAll(new AccountRepository(factory).GetDefault().Id));
        // A journal at another path is not recognised as the demo journal, even given the demo
        // record.
        Assert.False(DemoJournalSession.IsDemoJournal(InFolder("journal.db"), opened.Record, Journal("journal.db")));
    }

    [Fact]
    public void A_missing_journal_is_refused_without_create_and_made_with_it()
    {
        var store = new DemoJournalStore(_folder);
        string path = InFolder("new.db");

        // A missing path passed with --db is refused, and "--create" makes the file.
        Assert.Throws<FileNotFoundException>(() => DemoJournalSession.Open(["--db", path], "en", store));
        var opened = DemoJournalSession.Open(["--db", path, "--create"], "en", store);
        Journal("new.db");

        Assert.Equal(path, opened.Path);
        Assert.True(File.Exists(path));
    }
}
