/*
 * A fresh journal file in its own temporary folder, migrated by MigrationRunner, for tests that
 * run the repositories' SQL. Trade adds a trade on a seeded instrument through TradeFactory.
 */
using Microsoft.Data.Sqlite;
using TradingJournal.Core.Domain;
using TradingJournal.Core.Trading;
using TradingJournal.Data;
using TradingJournal.Data.Migrations;
using TradingJournal.Data.Repositories;

namespace TradingJournal.Tests.Data;

internal sealed class TestJournal : IDisposable
{
    public TestJournal(int? version = null)
    {
        Directory = System.IO.Directory.CreateTempSubdirectory("journal-").FullName;
        Factory = new SqliteConnectionFactory(Path.Combine(Directory, "journal.db"));
        using var connection = Factory.Open();
        if (version is { } target)
            new MigrationRunner().MigrateTo(connection, target);
        else
            new MigrationRunner().Migrate(connection);
        DefaultAccountId = new AccountRepository(Factory).GetDefault().Id;
    }

    public string Directory { get; }
    public SqliteConnectionFactory Factory { get; }
    public int DefaultAccountId { get; }

    public Instrument Instrument(string symbol) =>
        new InstrumentRepository(Factory).GetActive().Single(instrument => instrument.Symbol == symbol);

    /// <summary>A closed ES trade opened at <paramref name="openedAt"/> and held for ten minutes.</summary>
    public int Trade(int accountId, DateTimeOffset openedAt, double quantity = 1, double? stopLoss = 4990,
        int? strategyId = null)
    {
        var trade = TradeFactory.Create(new TradeInput
        {
            AccountId = accountId,
            StrategyId = strategyId,
            Direction = TradeDirection.Long,
            OpenedAt = openedAt,
            ClosedAt = openedAt.AddMinutes(10),
            Quantity = quantity,
            EntryPrice = 5000,
            ExitPrice = 5002,
            StopLossPrice = stopLoss,
        }, Instrument("ES"), TradingDayRules.Cme);
        return new TradeRepository(Factory).Insert(trade);
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        System.IO.Directory.Delete(Directory, true);
    }
}
