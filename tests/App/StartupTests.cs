/*
 * The program's start, run as the user runs it: the built program on a new journal opens its main
 * window, and a journal written by a newer build ends the start with exit code 1. Both need an X
 * display (the tests run under xvfb-run) and xdotool to find the window.
 */
using System.Diagnostics;
using TradingJournal.Data;
using TradingJournal.Data.Migrations;

namespace TradingJournal.Tests.App;

public sealed class StartupTests
{
    private static Process Start(string profile, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "FendeNex.dll"), .. args])
        {
            RedirectStandardError = true,
        };
        start.Environment["XDG_CONFIG_HOME"] = Directory.CreateDirectory(Path.Combine(profile, "config")).FullName;
        start.Environment["XDG_DATA_HOME"] = Directory.CreateDirectory(Path.Combine(profile, "data")).FullName;
        start.Environment["TRADINGJOURNAL_UPDATE_FEED"] = "http://127.0.0.1:9/";
        return Process.Start(start)!;
    }

    [Fact]
    public void ANewJournalOpensTheMainWindow()
    {
        var profile = Directory.CreateTempSubdirectory("start-").FullName;
        var db = Path.Combine(profile, "journal.db");
        using var program = Start(profile, "--db", db, "--create");
        try
        {
            using var search = Process.Start(new ProcessStartInfo("xdotool", ["search", "--sync", "--name", "^FendeNex$"])
            {
                RedirectStandardOutput = true,
            })!;
            bool found = search.WaitForExit(90_000);
            if (!found)
                search.Kill();

            Assert.True(found && search.ExitCode == 0, "no main window appeared");
            Assert.False(program.HasExited);
            Assert.True(File.Exists(db));
        }
        finally
        {
            program.Kill();
        }
    }

    [Fact]
    public void AJournalFromANewerBuildEndsTheStartWithExitCodeOne()
    {
        var profile = Directory.CreateTempSubdirectory("newer-").FullName;
        var db = Path.Combine(profile, "journal.db");
        int latest;
        using (var connection = new SqliteConnectionFactory(db).Open())
        {
            latest = new MigrationRunner().Migrate(connection);
            using var command = connection.CreateCommand();
            command.CommandText = $"PRAGMA user_version = {latest + 1}";
            command.ExecuteNonQuery();
        }
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();

        using var program = Start(profile, "--db", db);
        string error = program.StandardError.ReadToEnd();
        Assert.True(program.WaitForExit(90_000));

        Assert.True(program.ExitCode == 1, error);
        Assert.Contains((latest + 1).ToString(), error);
    }
}
