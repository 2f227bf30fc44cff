/*
 * Imports small CSV files, written by each test, through ImportOrchestrator into a freshly
 * migrated journal: one trade per row with a direct profile (keeping the file's gross and 12-hour
 * times), fills matched into trades with a FIFO profile, skipped rows counted, the same file
 * warned of a second time (its stored fills skipped) and no longer after a rollback, and the
 * source time zone proposed from the fill times.
 */
using TradingJournal.Core.Domain;
using TradingJournal.Core.Trading;
using TradingJournal.Data.Repositories;
using TradingJournal.Import;
using TradingJournal.Tests.Data;

namespace TradingJournal.Tests.Import;

public sealed class ImportTests : IDisposable
{
    /// <summary>
    /// A fresh journal for each test, deleted on dispose.
    /// </summary>
    private readonly TestJournal _journal = new();

    public void Dispose() => _journal.Dispose();

    /// <summary>
    /// Each call builds a new orchestrator on the same journal.
    /// </summary>
    private ImportOrchestrator Orchestrator() => new(
        new InstrumentRepository(_journal.Factory), new TradeRepository(_journal.Factory),
        new ExecutionRepository(_journal.Factory), new ImportBatchRepository(_journal.Factory),
        new AccountRepository(_journal.Factory));

    /// <summary>
    /// Every call writes the same export.csv, so a later call replaces the file.
    /// </summary>
    private string Csv(params string[] lines)
    {
        var path = Path.Combine(_journal.Directory, "export.csv");
        File.WriteAllLines(path, lines);
        return path;
    }

    [Fact]
    public void DirectImportWritesOneBatchWarnsOfTheSameFileAndRollsBack()
    {
        // The XYZ row names a symbol the journal does not hold, so it cannot be imported.
        var path = Csv(
            "Symbol,Side,Entry,EntryPrice,Exit,ExitPrice,Qty",
            "ES,Long,2024-03-04 10:00:00,5000,2024-03-04 10:30:00,5004,1",
            "NQ,Short,2024-03-04 11:00:00,18000,2024-03-04 11:15:00,17990,2",
            "XYZ,Long,2024-03-04 12:00:00,10,2024-03-04 12:05:00,11,1");
        var profile = new ImportProfile
        {
            Algorithm = "direct",
            DateFormat = "yyyy-MM-dd HH:mm:ss",
            SourceTimezone = "America/New_York",
            ColumnMap = """{"symbol":"Symbol","direction":"Side","entry_datetime":"Entry","entry_price":"EntryPrice","exit_datetime":"Exit","exit_price":"ExitPrice","quantity":"Qty"}""",
        };
        var accountId = _journal.DefaultAccountId;
        var orchestrator = Orchestrator();
        var batches = new ImportBatchRepository(_journal.Factory);
        var trades = new TradeRepository(_journal.Factory);

        // A skipped row with an error makes the status "partial" instead of "ok".
        var result = orchestrator.Commit(path, profile, accountId, TradingDayRules.Cme);

        Assert.Equal((2, 1, "partial"), (result.RowsImported, result.RowsSkipped, result.Status));
        Assert.Equal(ParseErrorReason.UnknownSymbol, Assert.Single(result.Errors).Reason);
        var batch = Assert.Single(batches.GetAll(accountId));
        Assert.Equal((3, 2, 1), (batch.RowsTotal, batch.RowsImported, batch.RowsSkipped));
        // The batch log stores the error's reason as its enum number, not its name.
        Assert.Contains("\"Reason\":3", batch.Log);
        var nq = trades.GetAll(accountId).Single(trade => trade.InstrumentId == _journal.Instrument("NQ").Id);
        // NQ is short from 18000 to 17990 with quantity 2, so the gross is a gain.
        Assert.Equal((TradeDirection.Short, 40000L), (nq.Direction, nq.GrossPnlMinor));
        // 11:00 New York on 4 March 2024 is still winter time, UTC−5, so it is stored as 16:00
        // UTC.
        Assert.Equal(new DateTimeOffset(2024, 3, 4, 16, 0, 0, TimeSpan.Zero), nq.OpenedAt);
        // Validating the same file after a commit flags it as a duplicate.
        Assert.True(orchestrator.Validate(path, profile, accountId).IsDuplicateFile);

        // Rollback removes the batch's trades and marks the batch "rolled_back". The file is then
        // no longer a duplicate and imports its two rows again.
        batches.Rollback(result.BatchId);

        Assert.Empty(trades.GetAll(accountId));
        Assert.Equal("rolled_back", Assert.Single(batches.GetAll(accountId)).Status);
        Assert.False(orchestrator.Validate(path, profile, accountId).IsDuplicateFile);
        Assert.Equal(2, orchestrator.Commit(path, profile, accountId, TradingDayRules.Cme).RowsImported);
    }

    [Fact]
    public void DirectImportKeepsTheFilesGrossAndAfternoonTimes()
    {
        var path = Csv(
            "Symbol,Side,Entry,EntryPrice,Exit,ExitPrice,Qty,Pnl",
            "ES,Long,03/04/2024 02:00:00 PM,5000,03/04/2024 02:30:00 PM,5004,1,190.50");
        // No date format is given here, yet the 12-hour "PM" times are still read.
        var profile = new ImportProfile
        {
            Algorithm = "direct",
            SourceTimezone = "UTC",
            ColumnMap = """{"symbol":"Symbol","direction":"Side","entry_datetime":"Entry","entry_price":"EntryPrice","exit_datetime":"Exit","exit_price":"ExitPrice","quantity":"Qty","pnl":"Pnl"}""",
        };

        Orchestrator().Commit(path, profile, _journal.DefaultAccountId, TradingDayRules.Cme);

        var trade = Assert.Single(new TradeRepository(_journal.Factory).GetAll(_journal.DefaultAccountId));
        // 02:00 PM becomes hour 14 in UTC. The file's Pnl of 190.50 is kept as 19050 for both
        // gross and net.
        Assert.Equal((14, 19050L, 19050L), (trade.OpenedAt.Hour, trade.GrossPnlMinor, trade.NetPnlMinor));
    }

    [Fact]
    public void FifoImportMatchesFillsIntoTradesWithTheirExecutions()
    {
        // The ES buy of 2 is closed by two sells of 1, giving an average exit of (5010 + 5020) / 2
        // = 5015. The cancelled e4 fails the "_status_keep" filter. MNQ opens with a sell, so that
        // position is short.
        var path = Csv(
            "Id,Symbol,Side,Time,Qty,Price,Status",
            "e1,ES,Buy,2024-03-04 10:00:00,2,5000,Filled",
            "e2,ES,Sell,2024-03-04 10:10:00,1,5010,Filled",
            "e3,ES,Sell,2024-03-04 10:20:00,1,5020,Filled",
            "e4,ES,Sell,2024-03-04 10:25:00,1,5030,Cancelled",
            "e5,MNQ,Sell,2024-03-04 11:00:00,1,18000,Filled",
            "e6,MNQ,Buy,2024-03-04 11:05:00,1,17990,Filled");
        var profile = new ImportProfile
        {
            Algorithm = "fifo",
            DateFormat = "yyyy-MM-dd HH:mm:ss",
            ColumnMap = """{"external_id":"Id","symbol":"Symbol","side":"Side","datetime":"Time","quantity":"Qty","price":"Price","status":"Status","_status_keep":"Filled"}""",
        };
        var accountId = _journal.DefaultAccountId;

        var result = Orchestrator().Commit(path, profile, accountId, TradingDayRules.Cme);

        // A row that is not an execution is counted as skipped without making the import partial.
        Assert.Equal((2, 1, "ok"), (result.RowsImported, result.RowsSkipped, result.Status));
        var executions = new ExecutionRepository(_journal.Factory);
        var trades = new TradeRepository(_journal.Factory).GetAll(accountId).ToDictionary(t => t.InstrumentId);
        var es = trades[_journal.Instrument("ES").Id];
        Assert.Equal((TradeDirection.Long, 2.0, 5015.0), (es.Direction, es.Quantity, es.AvgExitPrice));
        // Sells that each close part of the position are marked ScaleOut, not Exit.
        Assert.Equal(
            [("buy", ExecutionRole.Entry), ("sell", ExecutionRole.ScaleOut), ("sell", ExecutionRole.ScaleOut)],
            executions.GetByTradeId(es.Id).Select(e => (e.Side, e.Role!.Value)));
        var mnq = trades[_journal.Instrument("MNQ").Id];
        Assert.Equal(TradeDirection.Short, mnq.Direction);
        Assert.Equal(
            [("sell", ExecutionRole.Entry), ("buy", ExecutionRole.Exit)],
            executions.GetByTradeId(mnq.Id).Select(e => (e.Side, e.Role!.Value)));
        // Five fills are stored with their external ids; the cancelled e4 is not.
        Assert.Equal(5, executions.GetExistingExternalIds(accountId).Count);

        // The same file again: its positions are already stored, so each is skipped.
        var again = Orchestrator().Commit(path, profile, accountId, TradingDayRules.Cme);
        Assert.Equal(0, again.RowsImported);
        // Both stored positions are reported as already imported.
        Assert.Equal(2, again.Errors.Count(e => e.Reason == ParseErrorReason.AlreadyImported));
    }

    [Fact]
    public void ProposesTheOnlyZoneInWhichNoFillFallsWhileTheMarketIsClosed()
    {
        // Read in UTC the first fill lands in the 16:00-17:00 Chicago break, read in Berlin the
        // second does; read in New York both fall in open hours.
        var path = Csv(
            "Symbol,Side,Time,Qty,Price",
            "MNQ,Buy,2024-03-05 22:30:00,1,18000",
            "MNQ,Sell,2024-03-05 23:30:00,1,18010");
        // The profile gives no source time zone, so one has to be proposed.
        var profile = new ImportProfile
        {
            DateFormat = "yyyy-MM-dd HH:mm:ss",
            ColumnMap = """{"symbol":"Symbol","side":"Side","datetime":"Time","quantity":"Qty","price":"Price"}""",
        };

        // The two arguments are the zones offered as candidates.
        var probe = Orchestrator().ProposeSourceTimeZone(path, profile, "America/New_York", "Europe/Berlin");

        Assert.Equal((SourceTimeZoneVerdict.Proposed, "America/New_York"), (probe.Verdict, probe.TimeZoneId));
        // Each score counts fills that would fall while the market is closed, and only one
        // candidate scores zero.
        Assert.Equal([0, 1, 1], probe.Scores.Select(score => score.ImpossibleFills));
        // Two fills were examined, both on one day.
        Assert.Equal((2, 1), (probe.FillsExamined, probe.DistinctDays));
    }
}
