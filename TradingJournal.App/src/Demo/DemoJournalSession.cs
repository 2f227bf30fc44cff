/*
 * Chooses the journal this process opens and tells the demo journal apart from the others. A --db
 * switch always wins and is checked by DbPathResolver, which throws for a missing path or a missing
 * file without --create; Program reports both. Without the switch, a record that says the demo is
 * open opens the demo journal, generated again if its file has gone; otherwise the default journal.
 * A journal counts as the demo only when the open record names its path and the file carries the
 * demo stamp. The demo's generated rows say nothing about when this machine was first used, so its
 * trial draws no time floor from them and does not take its file as clock evidence.
 */
using TradingJournal.App.Licensing;
using TradingJournal.Core.Licensing;
using TradingJournal.Data;
using TradingJournal.Data.Repositories;

namespace TradingJournal.App.Demo;

public static class DemoJournalSession
{
    /// <summary>The stored demo record and the journal path to open.</summary>
    public static (DemoJournalRecord? Record, string Path) Open(IReadOnlyList<string>? args, string language,
        DemoJournalStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        var record = store.Load();

        if ((args is not null && DbPathResolver.Mentions(args, DbPathResolver.PathSwitch)) || record is not { IsOpen: true })
        {
            return (record, DbPathResolver.Resolve(args));
        }

        if (!File.Exists(record.Path))
        {
            DemoJournalLauncher.Generate(record.Path, language, DateTimeOffset.UtcNow);
        }

        return (record, record.Path);
    }

    /// <summary>Whether <paramref name="path"/> is the open, stamped demo journal.</summary>
    public static bool IsDemoJournal(string path, DemoJournalRecord? record, SqliteConnectionFactory factory)
        => record is { IsOpen: true }
           && string.Equals(Path.GetFullPath(record.Path), Path.GetFullPath(path),
               OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)
           && DemoJournalMarker.IsPresent(new AppSettingsRepository(factory));

    /// <summary>The trial service for the journal <paramref name="factory"/> opens.</summary>
    internal static TrialService Trial(IReadOnlyList<IProtectedStore> stores, ClockBounds bounds,
        Func<DateTimeOffset> now, SqliteConnectionFactory factory, DemoJournalRecord? record)
    {
        bool demo = IsDemoJournal(factory.DatabasePath, record, factory);
        return new TrialService(stores, bounds, now,
            demo
                ? [DbPathResolver.DefaultDirectory, FileStore.DefaultDirectory]
                : [factory.DatabasePath, DbPathResolver.DefaultDirectory, FileStore.DefaultDirectory],
            demo ? () => null : () => new TradeRepository(factory).GetEarliestCreatedAt());
    }
}
