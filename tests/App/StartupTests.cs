/*
 * The program's start, run as the user runs it: the built program on a new journal opens its main
 * window, without --db it opens the default journal under the user's data folder even when that
 * folder is not there yet, a remembered window placement is where the window opens, and a journal
 * written by a newer build ends the start with exit code 1. They need an X display (the tests run
 * under xvfb-run) and xdotool to find the window.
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
            WorkingDirectory = profile,
        };
        start.Environment["XDG_CONFIG_HOME"] = Directory.CreateDirectory(Path.Combine(profile, "config")).FullName;
        start.Environment["XDG_DATA_HOME"] = Path.Combine(profile, "data");
        start.Environment["TRADINGJOURNAL_UPDATE_FEED"] = "http://127.0.0.1:9/";
        return Process.Start(start)!;
    }

    // The program's main window's position and size as xdotool reports them, once it has appeared.
    // A search fails at once when a window it walks past vanishes meanwhile, so it is tried again.
    private static string WaitForTheMainWindow(Process program)
    {
        var deadline = DateTime.UtcNow.AddSeconds(90);
        while (true)
        {
            using var search = Process.Start(new ProcessStartInfo("xdotool", ["search", "--sync", "--all", "--pid", program.Id.ToString(), "--name", "^FendeNex$", "sleep", "2", "getwindowgeometry", "%1"])
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            })!;
            bool ended = search.WaitForExit(90_000);
            if (ended && search.ExitCode == 0)
                return search.StandardOutput.ReadToEnd();
            if (!ended)
                search.Kill();

            Assert.True(DateTime.UtcNow < deadline && !program.HasExited, "no main window appeared");
            Thread.Sleep(200);
        }
    }

    [Fact]
    public void ANewJournalOpensTheMainWindow()
    {
        var profile = Directory.CreateTempSubdirectory("start-").FullName;
        var db = Path.Combine(profile, "journal.db");
        using var program = Start(profile, "--db", db, "--create");
        try
        {
            WaitForTheMainWindow(program);
            Assert.False(program.HasExited);
            Assert.True(File.Exists(db));
        }
        finally
        {
            program.Kill();
        }
    }

    [Fact]
    public void WithoutDbTheDefaultJournalIsMadeUnderTheDataFolderThatIsNotThereYet()
    {
        var profile = Directory.CreateTempSubdirectory("default-").FullName;
        using var program = Start(profile);
        try
        {
            WaitForTheMainWindow(program);
            Assert.True(File.Exists(Path.Combine(profile, "data", DbPathResolver.VendorFolderName, DbPathResolver.ProductFolderName, DbPathResolver.DatabaseFileName)));
        }
        finally
        {
            program.Kill();
        }
    }

    [Fact]
    public void TheWindowOpensAtItsRememberedPlacement()
    {
        var profile = Directory.CreateTempSubdirectory("placement-").FullName;
        var settings = Directory.CreateDirectory(Path.Combine(profile, "data", DbPathResolver.VendorFolderName, DbPathResolver.ProductFolderName));
        File.WriteAllText(Path.Combine(settings.FullName, "settings.json"), """{ "ui.window.placement": "60;40;1100;720;0" }""");
        using var program = Start(profile, "--db", Path.Combine(profile, "journal.db"), "--create");
        try
        {
            string geometry = WaitForTheMainWindow(program);
            Assert.Contains("Position: 60,40", geometry);
            Assert.Contains("Geometry: 1100x720", geometry);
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
