/*
 * Opens and leaves the demo journal. Opening generates a fresh demo journal, records it as open and
 * restarts without any journal switch, so the next start opens it; leaving records it as closed
 * and restarts over the same arguments, so the ordinary journal opens again. Generate builds the
 * schema, then writes two accounts, a strategy, tags and some seven weeks of closed trades, each
 * with an entry and an exit fill, through the Data repositories, and stamps the file with
 * DemoJournalMarker. The numbers come from a fixed seed, and the dates count back from the
 * generation time so the recent periods have trades in them.
 */
using TradingJournal.Core.Domain;
using TradingJournal.Core.Trading;
using TradingJournal.Data;
using TradingJournal.Data.Migrations;
using TradingJournal.Data.Repositories;

namespace TradingJournal.App.Demo;

public static class DemoJournalLauncher
{
    /// <summary>Whether a demo journal can be generated for the interface language.</summary>
    public static bool IsAvailable(string language) => UiLanguage.IsSupported(language);

    /// <summary>Generates the demo journal, records it as open and restarts into it.</summary>
    public static void Open(DemoJournalStore store, string language, Func<bool> restart)
    {
        ArgumentNullException.ThrowIfNull(store);
        Generate(store.JournalPath, language, DateTimeOffset.UtcNow);
        store.Save(new DemoJournalRecord(store.JournalPath, IsOpen: true));
        restart();
    }

    /// <summary>Records the demo journal as closed and restarts into the ordinary journal.</summary>
    public static void Close(DemoJournalStore store, DemoJournalRecord record, Func<bool> restart)
    {
        ArgumentNullException.ThrowIfNull(store);
        store.Save(record with { IsOpen = false });
        restart();
    }

    /// <summary>Writes a new demo journal at <paramref name="path"/>, replacing any earlier one.</summary>
    internal static void Generate(string path, string language, DateTimeOffset now)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);

        foreach (var file in new[] { path, path + "-wal", path + "-shm" })
        {
            File.Delete(file);
        }

        var factory = new SqliteConnectionFactory(path);

        using (var connection = factory.Open())
        {
            new MigrationRunner().Migrate(connection);
        }

        var settings = new AppSettingsRepository(factory);
        var accounts = new AccountRepository(factory);
        int mainAccountId = accounts.Count() == 0 ? accounts.Create("Demo account", "USD") : accounts.GetDefault().Id;
        accounts.Update(mainAccountId, "Demo account", "USD", 2_500_000, null, null);
        int evaluationAccountId = accounts.Create("Demo evaluation", "USD", 5_000_000);
        int strategyId = new StrategyRepository(factory).Create(mainAccountId, "Opening range breakout",
            "Break of the first 15-minute range in the direction of the day's trend.");
        // Two index futures where the schema holds them, else the first two instruments.
        var active = new InstrumentRepository(factory).GetActive();
        var instruments = active.Where(instrument => instrument.Symbol is "ES" or "NQ").ToList();
        instruments = instruments.Count > 0 ? instruments : active.Take(2).ToList();

        if (instruments.Count > 0)
        {
            var random = new Random(7);
            var rules = settings.GetTradingDayRules();
            WriteTrades(factory, rules, mainAccountId, strategyId, instruments, 36, random, now);
            WriteTrades(factory, rules, evaluationAccountId, null, instruments, 8, random, now);
        }

        DemoJournalMarker.Stamp(settings, now, language);
        factory.CheckpointAndRelease();
    }

    private static void WriteTrades(SqliteConnectionFactory factory, TradingDayRules rules, int accountId,
        int? strategyId, IReadOnlyList<Instrument> instruments, int count, Random random, DateTimeOffset now)
    {
        var trades = new TradeRepository(factory);
        var executions = new ExecutionRepository(factory);
        var tags = new TagRepository(factory);
        var groups = tags.GetGroups().ToDictionary(group => group.Code, group => group.Id);

        // Tag names by group code; a group the schema does not hold gets none.
        int[] TagsOf(string code, params string[] names) => groups.TryGetValue(code, out var groupId)
            ? names.Select(name => tags.Create(accountId, groupId, name)).ToArray()
            : [];

        var patterns = TagsOf(TagGroupCodes.Pattern, "Breakout", "Pullback", "Reversal");
        var markets = TagsOf(TagGroupCodes.Market, "Trend day", "Range day");
        var emotions = TagsOf(TagGroupCodes.Emotion, "Calm", "FOMO");
        var mistakes = TagsOf(TagGroupCodes.Mistake, "Moved stop");
        var day = now.UtcDateTime.Date;

        for (int i = 0; i < count; i++)
        {
            // One trade per weekday, counting back from the day before generation.
            do
            {
                day = day.AddDays(-1);
            }
            while (day.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday);

            var instrument = instruments[i % instruments.Count];
            double tick = instrument.TickSize ?? 0.01;
            var direction = random.Next(2) == 0 ? TradeDirection.Long : TradeDirection.Short;
            int sign = direction == TradeDirection.Long ? 1 : -1;
            bool win = random.NextDouble() < 0.55;
            double entry = OnTick(tick * (20_000 + random.Next(-400, 400)), tick);
            double exit = OnTick(entry + sign * (win ? random.Next(8, 40) : -random.Next(4, 24)) * tick, tick);
            var opened = new DateTimeOffset(day.AddMinutes(14 * 60 + 30 + random.Next(0, 240)), TimeSpan.Zero);
            int quantity = random.Next(1, 4);
            var input = new TradeInput
            {
                AccountId = accountId,
                StrategyId = i % 2 == 0 ? strategyId : null,
                Direction = direction,
                OpenedAt = opened,
                ClosedAt = opened.AddMinutes(random.Next(5, 120)),
                Quantity = quantity,
                EntryPrice = entry,
                ExitPrice = exit,
                // Every seventh trade went in without a stop.
                StopLossPrice = i % 7 == 3 ? null : OnTick(entry - sign * 16 * tick, tick),
                TakeProfitPrice = i % 3 == 0 ? OnTick(entry + sign * 32 * tick, tick) : null,
                CommissionMinor = 2 * quantity * instrument.DefaultCommissionMinor,
                Notes = i % 5 == 0 ? (win ? "Waited for the retest before entering." : "Entered before the range was set.") : null,
            };

            var trade = TradeFactory.Create(input, instrument, rules);
            int tradeId = trades.Insert(trade);
            tags.SetTradeTags(tradeId, new[]
                {
                    Pick(patterns, i), Pick(markets, i / 2), Pick(emotions, win ? 0 : i),
                    win || i % 3 != 0 ? null : Pick(mistakes, i),
                }
                .OfType<int>());

            foreach (var (role, side, price, at) in new[]
                {
                    (ExecutionRole.Entry, sign, entry, input.OpenedAt),
                    (ExecutionRole.Exit, -sign, exit, input.ClosedAt.Value),
                })
            {
                executions.Insert(new Execution
                {
                    TradeId = tradeId,
                    AccountId = accountId,
                    InstrumentId = instrument.Id,
                    Side = side > 0 ? "buy" : "sell",
                    Role = role,
                    Quantity = quantity,
                    Price = price,
                    ExecutedAt = at,
                    CommissionMinor = quantity * instrument.DefaultCommissionMinor,
                    CreatedAt = now,
                });
            }
        }
    }

    private static double OnTick(double price, double tick) => Math.Round(Math.Round(price / tick) * tick, 10);

    private static int? Pick(int[] ids, int index) => ids.Length == 0 ? null : ids[index % ids.Length];
}
