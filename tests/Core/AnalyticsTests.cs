/*
 * Equity curve, drawdown, histogram, headline metrics, profit concentration, time after a loss
 * and slicing by tag.
 */
using TradingJournal.Core.Domain;
using TradingJournal.Core.Analytics;
using static TradingJournal.Tests.Core.TestTrades;

namespace TradingJournal.Tests.Core;

public class AnalyticsTests
{
    // Closed in this order: +200, -300, -100, +500, plus one open trade.
    private static readonly Trade[] Trades =
    [
        Closed(1, 200, 10, tagIds: 1), Closed(2, -300, 20, tagIds: [1, 2]), Closed(3, -100, 30),
        Closed(4, 500, 40, tagIds: 2), Open(5, 50),
    ];

    /// <summary>
    /// Expected values are worked from the shared Trades array, so changing any result or tag in it
    /// shifts the numbers asserted below.
    /// </summary>
    [Fact]
    public void EquityCurve_and_DrawdownAnalysis_follow_closed_results()
    {
        // The trades go in by descending id, yet the assertion below expects close order, so Build
        // orders trades itself instead of trusting input order.
        var curve = EquityCurve.Build(Trades.OrderByDescending(t => t.Id), 1000);
        var drawdown = DrawdownAnalysis.Calculate(Trades, 1000);

        // Equity runs 1000 + 200 = 1200, - 300 = 900, - 100 = 800, + 500 = 1300; the open trade
        // adds no point.
        Assert.Equal([1200L, 900, 800, 1300], curve.Select(p => p.EquityMinor));
        Assert.Equal([1, 2, 3, 4], curve.Select(p => p.Index));
        // Trades 3 to 5 are sliced off, so the baseline is 1000 plus the results of trades 1 and
        // 2: 1000 + 200 - 300 = 900.
        Assert.Equal(900, EquityCurve.BaselineBefore(Trades, Trades[2..], 1000));
        // Peak 1200 down to trough 800 gives 400, and the percentage is taken against that peak,
        // 400 / 1200.
        Assert.Equal(400, drawdown.MaxDrawdownMinor);
        Assert.Equal(400d / 1200, drawdown.MaxDrawdownPercent);
        // Trades 2 and 3 stay below the peak, trade 4 alone recovers it, and ending at 1300, a new
        // high, means no drawdown is open.
        Assert.Equal((2, 1, false), (drawdown.LongestDrawdownTrades, drawdown.RecoveryTradesAfterDeepestLoss, drawdown.IsInDrawdown));
        // Each point is the peak so far minus equity: 0, 1200 - 900, 1200 - 800, then 0 at the new
        // high.
        Assert.Equal([0L, 300, 400, 0], drawdown.Underwater.Select(p => p.DrawdownMinor));
    }

    [Fact]
    public void PnlHistogram_spreads_results_over_equal_buckets()
    {
        var buckets = PnlHistogram.Build([Closed(1, -100, 1), Closed(2, -35, 2), Closed(3, 0, 3), Closed(4, 100, 4)], 10);

        // Range -100 to 100 in 10 buckets of width 20: -100 falls in bucket 0, -35 in bucket 3, 0
        // in bucket 5 and 100 in the last, so the top edge is inclusive.
        Assert.Equal([1, 0, 0, 1, 0, 1, 0, 0, 0, 1], buckets.Select(b => b.Count));
        Assert.Equal((-100L, 100L), (buckets[0].RangeMinMinor, buckets[^1].RangeMaxMinor));
        // Identical results give one bucket with equal bounds holding both trades.
        Assert.Equal([new PnlHistogramBucket(5, 5, 2)], PnlHistogram.Build([Closed(1, 5, 1), Closed(2, 5, 2)]));
        Assert.Empty(PnlHistogram.Build([Open(1, 1)]));
    }

    [Fact]
    public void TradeMetrics_counts_only_trades_with_a_result()
    {
        var m = TradeMetrics.Calculate(Trades);

        // Open trade 5 has no result and is left out of every count.
        Assert.Equal((4, 2, 2), (m.TradeCount, m.WinCount, m.LossCount));
        Assert.Equal((300L, 700L, 400L), (m.NetPnlMinor, m.GrossProfitMinor, m.GrossLossMinor));
        // Win rate is 2 of 4; profit factor is gross profit over gross loss, 700 / 400.
        Assert.Equal((0.5, 1.75), (m.WinRate, m.ProfitFactor));
        // Expectancy is 300 / 4; averages are 700 / 2 and 400 / 2, the loss given as a positive
        // amount.
        Assert.Equal((75L, 350L, 200L), (m.ExpectancyMinor, m.AverageWinMinor, m.AverageLossMinor));
        // The sequence win, loss, loss, win gives runs of 1 and 2.
        Assert.Equal((1, 2), (m.LongestWinStreak, m.LongestLossStreak));
        // Assert.Same: with no closed trade the shared Empty instance comes back, not a new zeroed
        // one.
        Assert.Same(TradeMetrics.Empty, TradeMetrics.Calculate([Open(1, 1)]));
    }

    [Fact]
    public void ProfitConcentration_and_TimeToNextTradeAfterLoss()
    {
        // Gross profit is 50 + 30 + 10 + 10 = 100 and the top three make 90; the loss of 70 is not
        // counted.
        Assert.Equal(0.9, ProfitConcentration.TopThreeShareOfGrossProfit(
            [Closed(1, 50, 1), Closed(2, 30, 2), Closed(3, 10, 3), Closed(4, 10, 4), Closed(5, -70, 5)]));
        Assert.Null(ProfitConcentration.TopThreeShareOfGrossProfit([Closed(1, -5, 1)]));

        // Losses close at minutes 20 and 30; the next trades open at 25 and 35.
        var after = TimeToNextTradeAfterLoss.Calculate(Trades);
        Assert.Equal([5d, 5d], after.IntervalsMinutes);
        Assert.Equal(5, after.AverageMinutes);
    }

    [Fact]
    public void TradeSlicer_groups_by_tag_and_filters_by_all_tags()
    {
        var slices = TradeSlicer.Slice(Trades, t => t.TagIds, id => "tag" + id, "untagged");

        // A tie on net P&L falls back to label order.
        Assert.Equal(["tag2", "tag1", "untagged"], slices.Select(s => s.Label));
        // tag2 holds trades 2 and 4 (-300 + 500), tag1 holds 1 and 2 (200 - 300), untagged holds 3
        // and the open 5 (-100).
        Assert.Equal([200L, -100, -100], slices.Select(s => s.Metrics.NetPnlMinor));
        // Only trade 2 carries both tags.
        Assert.Equal([2], TradeSlicer.WithAllTags(Trades, [1, 2]).Select(t => t.Id));
        // Tag 2 rolled up into tag 1: every trade carrying either tag matches tag 1.
        Assert.Equal([1, 2, 4], TradeSlicer.WithAllTags(Trades, [1], new Dictionary<int, int> { [2] = 1 }).Select(t => t.Id));
    }
}
