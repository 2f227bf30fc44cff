/*
 * P&L, risk, trade building, price grid, money text, trading-day and market-hours rules.
 */
using TradingJournal.Core.Domain;
using TradingJournal.Core.Trading;

namespace TradingJournal.Tests.Core;

public class TradingTests
{
    // 0.25 points a tick, 50 cents a tick.
    private static readonly Instrument Mnq = new() { Id = 7, Symbol = "MNQ", TickSize = 0.25, TickValueMinor = 50 };

    [Fact]
    public void Create_prices_a_closed_trade_and_places_it_on_the_session_day()
    {
        // Monday 2026-03-02 18:30 New York (EST) is after the CME 18:00 start, so it counts for Tuesday.
        var opened = new DateTimeOffset(2026, 3, 2, 23, 30, 0, TimeSpan.Zero);
        var input = new TradeInput
        {
            AccountId = 3, Direction = TradeDirection.Long, OpenedAt = opened, ClosedAt = opened.AddMinutes(15),
            Quantity = 2, EntryPrice = 18000, ExitPrice = 18010, StopLossPrice = 17990, CommissionMinor = 100,
        };

        // The instrument's tick size and tick value price the trade, and the CME rules choose its
        // trading day.
        var trade = TradeFactory.Create(input, Mnq, TradingDayRules.Cme);

        Assert.Equal(("2026-03-03", 18, 2), (trade.TradingDay, trade.EntryHour, trade.Weekday));
        // 15 minutes from open to close gives 900 seconds.
        Assert.Equal((7, TradeStatus.Closed, 900), (trade.InstrumentId, trade.Status, trade.DurationSeconds));
        // Ten points at 0.25 a tick is 40 ticks, times 50 cents, times quantity 2, giving 4000
        // gross. Taking the 100 commission gives 3900 net.
        Assert.Equal((4000L, 3900L), (trade.GrossPnlMinor, trade.NetPnlMinor));
        // The stop 10 points below entry risks the same 40 ticks × 50 × 2 = 4000, so R is 3900 /
        // 4000 = 0.975.
        Assert.Equal(0.975, trade.RMultiple);
        Assert.Equal(3900, trade.RealizedPnl);
    }

    [Fact]
    public void Create_leaves_an_open_trade_unpriced_and_refuses_impossible_input()
    {
        // Without a close time or exit price the factory builds an open trade.
        var input = new TradeInput { Direction = TradeDirection.Short, OpenedAt = TestTrades.Start, Quantity = 1, EntryPrice = 18000 };

        var open = TradeFactory.Create(input, Mnq, TradingDayRules.Cme);

        Assert.False(open.IsClosed);
        Assert.Null(open.NetPnlMinor);
        Assert.Null(open.RealizedPnl);
        // A zero quantity is refused.
        Assert.Throws<ArgumentException>(() => TradeFactory.Create(input with { Quantity = 0 }, Mnq, TradingDayRules.Cme));
        // A close one minute before the open is refused, even though an exit price is given.
        Assert.Throws<ArgumentException>(() => TradeFactory.Create(
            input with { ExitPrice = 17990, ClosedAt = TestTrades.Start.AddMinutes(-1) }, Mnq, TradingDayRules.Cme));
    }

    [Fact]
    public void PnlCalculator_signs_shorts_measures_risk_and_needs_a_tick_specification()
    {
        // For a short, a price rise is a loss: 40 ticks × 50 × 2 = −4000.
        Assert.Equal(-4000, PnlCalculator.CalculateGrossPnlMinor(Mnq, TradeDirection.Short, 2, 18000, 18010));
        // Risk takes no direction and is measured from the entry-to-stop distance, here the same
        // 4000.
        Assert.Equal(4000, PnlCalculator.CalculateRiskMinor(Mnq, 2, 18000, 18010));
        // A stop at the entry price gives no risk (null) rather than zero, and an R multiple with
        // no risk is null too.
        Assert.Null(PnlCalculator.CalculateRiskMinor(Mnq, 2, 18000, 18000));
        Assert.Null(PnlCalculator.CalculateRMultiple(100, null));
        // An instrument with neither tick size nor tick value cannot be priced and throws.
        Assert.Throws<InvalidOperationException>(() => PnlCalculator.CalculateGrossPnlMinor(
            new Instrument { Symbol = "XYZ" }, TradeDirection.Long, 1, 10, 11));
    }

    [Fact]
    public void TickGrid_and_MinorUnits_judge_prices_and_money_text()
    {
        // 18000.30 is off the 0.25 grid. 1.3 must count as on the 0.1 grid, although neither value
        // is exact in a double.
        Assert.True(TickGrid.IsAligned(18000.25, 0.25));
        Assert.False(TickGrid.IsAligned(18000.30, 0.25));
        Assert.True(TickGrid.IsAligned(1.3, 0.1));
        // A 0.25 tick needs 2 decimals and a whole tick needs 0. A missing tick falls back to 4.
        Assert.Equal((2, 0, 4), (TickGrid.DecimalPlaces(0.25), TickGrid.DecimalPlaces(5), TickGrid.DecimalPlaces(null)));

        // A comma is accepted as the decimal separator, giving 150025 cents.
        Assert.True(MinorUnits.TryParse("1500,25", out var comma));
        Assert.Equal(150025, comma);
        // A third decimal is rounded to cents, and −100.5 cents becomes −101.
        Assert.True(MinorUnits.TryParse("-1.005", out var rounded));
        Assert.Equal(-101, rounded);
        // A thousands separator before a dot decimal is refused.
        Assert.False(MinorUnits.TryParse("1,500.25", out _));
        // Format writes −5 cents with a leading zero and the sign.
        Assert.Equal("-0.05", MinorUnits.Format(-5));
    }

    [Fact]
    public void TradingDayCalculator_rolls_over_at_the_session_start_only()
    {
        // Here the session starts at 17:00 New York time, not the CME default.
        var rules = new TradingDayRules("America/New_York", new TimeOnly(17, 0));
        // Friday 2026-01-09: 16:59 EST stays on Friday; 17:30 belongs to Saturday with the local hour kept.
        var before = TradingDayCalculator.Calculate(new DateTimeOffset(2026, 1, 9, 21, 59, 0, TimeSpan.Zero), rules);
        var after = TradingDayCalculator.Calculate(new DateTimeOffset(2026, 1, 9, 22, 30, 0, TimeSpan.Zero), rules);
        // With the session starting at midnight there is no rollover, so 17:30 stays on the local
        // calendar day.
        var midnightStart = TradingDayCalculator.Calculate(
            new DateTimeOffset(2026, 1, 9, 22, 30, 0, TimeSpan.Zero), rules with { SessionStart = TimeOnly.MinValue });

        Assert.Equal(new TradingDayInfo("2026-01-09", 16, 5), before);
        Assert.Equal(new TradingDayInfo("2026-01-10", 17, 6), after);
        Assert.Equal("2026-01-09", midnightStart.TradingDay);
    }

    [Fact]
    public void MarketSchedule_closes_the_cme_week_and_daily_break()
    {
        // The lookup accepts the root symbol in lower case.
        var cme = MarketSessions.For("mnq")!;
        // January, Chicago is UTC-6.
        Assert.True(cme.IsClosed(new DateTimeOffset(2026, 1, 10, 18, 0, 0, TimeSpan.Zero)));   // Saturday noon
        Assert.True(cme.IsClosed(new DateTimeOffset(2026, 1, 11, 22, 59, 0, TimeSpan.Zero)));  // Sunday 16:59
        Assert.False(cme.IsClosed(new DateTimeOffset(2026, 1, 11, 23, 0, 0, TimeSpan.Zero)));  // Sunday 17:00
        Assert.True(cme.IsClosed(new DateTimeOffset(2026, 1, 14, 22, 30, 0, TimeSpan.Zero)));  // Wednesday 16:30
        Assert.False(cme.IsClosed(new DateTimeOffset(2026, 1, 14, 16, 0, 0, TimeSpan.Zero)));  // Wednesday 10:00
        // A symbol the lookup does not list gives null, not a schedule.
        Assert.Null(MarketSessions.For("MNQH6"));
    }
}
