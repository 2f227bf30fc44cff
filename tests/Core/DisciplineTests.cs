/*
 * Discipline rules evaluated against a trade, and the discipline summary built from violations
 * and checklist counts.
 */
using TradingJournal.Core.Domain;
using TradingJournal.Core.Discipline;
using static TradingJournal.Tests.Core.TestTrades;

namespace TradingJournal.Tests.Core;

public class DisciplineTests
{
    // A win, then two losses of size 1; the last closes at 14:20 UTC. All on 2026-03-02.
    private static readonly Trade[] Prior = [Closed(1, 50, 0), Closed(2, -100, 10), Closed(3, -100, 20)];

    /// <summary>
    /// Rules default to enabled, so only an explicit enabled: false exercises the disabled path.
    /// </summary>
    private static DisciplineRule Rule(int id, RuleType type, object p, bool enabled = true) =>
        new() { Id = id, RuleType = type, Params = p, IsEnabled = enabled };

    [Fact]
    public void Evaluate_reports_each_rule_type_the_trade_breaks()
    {
        // Opens 14:25 UTC with size 5, no tags and no checklist.
        var candidate = Open(9, 25, quantity: 5);
        DisciplineRule[] rules =
        [
            Rule(1, RuleType.MaxPositionSize, new MaxPositionSizeParams(2)),
            Rule(2, RuleType.SizeAboveMedian, new SizeAboveMedianParams(2, 3)),
            Rule(3, RuleType.RevengeTrade, new RevengeTradeParams(15)),
            Rule(4, RuleType.MaxTradesPerDay, new MaxTradesPerDayParams(3)),
            Rule(5, RuleType.TradingHours, new TradingHoursParams(new(9, 30), new(14, 0), "UTC")),
            Rule(6, RuleType.EntryWithoutPlan, new EntryWithoutPlanParams(true, true)),
            Rule(7, RuleType.SizeUpAfterLosses, new SizeUpAfterLossesParams(2)),
            Rule(8, RuleType.MaxPositionSize, new MaxPositionSizeParams(1), enabled: false),
        ];

        var results = DisciplineEngine.Evaluate(candidate, Prior, rules);

        // Results follow rule order; the count of 4 against a cap of 3 is the three prior trades
        // plus the candidate, all on one day.
        Assert.Equal<ViolationDetail>(
        [
            new MaxPositionSizeDetail(5, 2),
            new SizeAboveMedianDetail(5, 2, 1, 2, 3),
            new RevengeTradeDetail(5, 15, 3, Start.AddMinutes(20)),
            new MaxTradesPerDayDetail(4, 3, new DateOnly(2026, 3, 2)),
            new TradingHoursDetail("14:25", "09:30", "14:00", "UTC"),
            new EntryWithoutPlanDetail(false, null, true, true),
            new SizeUpAfterLossesDetail(5, 1, 2, 2),
        ], results.Select(r => r.Detail));
        // Rule 8 would fire on size 5 against a cap of 1, so its absence shows disabled rules are
        // skipped.
        Assert.Equal([1, 2, 3, 4, 5, 6, 7], results.Select(r => r.RuleId));
        // Every violation from one call carries the same DetectedAt.
        Assert.Single(results.Select(r => r.DetectedAt).Distinct());
    }

    [Fact]
    public void Evaluate_lets_a_trade_at_each_limit_pass()
    {
        // Size equal to the cap, exactly 15 minutes after the loss, first minute of the window,
        // inside a window that spans midnight, imported (exempt from the plan rule).
        var candidate = Open(9, 35, quantity: 2) with { Source = "import" };
        // Size 2 equals the cap of 2 and is exactly twice the median of 1; the fourth trade meets
        // a cap of 4; the window opens at 14:35; rule 8 runs 22:00 to 15:00 across midnight; the
        // size-up rule now asks for 3 where only two losses precede.
        DisciplineRule[] rules =
        [
            Rule(1, RuleType.MaxPositionSize, new MaxPositionSizeParams(2)),
            Rule(2, RuleType.SizeAboveMedian, new SizeAboveMedianParams(2, 3)),
            Rule(3, RuleType.RevengeTrade, new RevengeTradeParams(15)),
            Rule(4, RuleType.MaxTradesPerDay, new MaxTradesPerDayParams(4)),
            Rule(5, RuleType.TradingHours, new TradingHoursParams(new(14, 35), new(16, 0), "UTC")),
            Rule(6, RuleType.EntryWithoutPlan, new EntryWithoutPlanParams(true, true)),
            Rule(7, RuleType.SizeUpAfterLosses, new SizeUpAfterLossesParams(3)),
            Rule(8, RuleType.TradingHours, new TradingHoursParams(new(22, 0), new(15, 0), "UTC")),
        ];

        // No rule fires, so every bound checked here is inclusive.
        Assert.Empty(DisciplineEngine.Evaluate(candidate, Prior, rules));
    }

    [Fact]
    public void Summary_weighs_checklists_and_violations_into_a_level()
    {
        // Trades 1 and 2 share strategy 1 and trade 4 has none, which gives the NoStrategyCount of
        // 1.
        Trade[] trades =
        [
            Closed(1, 10, 1) with { StrategyId = 1 }, Closed(2, 10, 2) with { StrategyId = 1 },
            Closed(3, 10, 3) with { StrategyId = 2 }, Closed(4, 10, 4),
        ];
        // Trade 99 is not among the trades; the violation count of 3 below shows its violation is
        // ignored.
        ActiveViolation[] violations =
        [
            new() { TradeId = 1, RuleId = 1, RuleName = "Size", Severity = "critical" },
            new() { TradeId = 1, RuleId = 2, RuleName = "Hours", Severity = "warning" },
            new() { TradeId = 2, RuleId = 2, RuleName = "Hours", Severity = "info" },
            new() { TradeId = 99, RuleId = 1, RuleName = "Size", Severity = "critical" },
        ];
        // Trade 1 has all four required items checked, trade 2 three of four; trades 3 and 4 have
        // no checklist entry.
        var checklists = new Dictionary<int, (int RequiredTotal, int CheckedOfRequired)> { [1] = (4, 4), [2] = (4, 3) };

        var summary = DisciplineSummaryCalculator.Calculate(trades, violations, checklists, anyRuleEnabled: true);

        // Trades 3 and 4 have no violation, 2 of 4 clean; only trade 1 of the two checklists is
        // complete, 1 of 2.
        Assert.Equal((50d, 50d), (summary.CleanPercent, summary.ChecklistPercent));
        Assert.Equal((1, 1), (summary.NoStrategyCount, summary.NoRequiredItemsCount));
        // Good units 5 + 3; bad units 1 unchecked + 1 + 0.5 + 0.1: 800 / 10.6 rounds to 75.
        Assert.Equal((8d, 2.6), (summary.GoodUnits, Math.Round(summary.BadUnits, 10)));
        Assert.Equal(DisciplineLevel.Good, summary.Level);
        // The three counted violations are those on trades 1 and 2, one of them critical.
        Assert.Equal((3, 1), (summary.ViolationCount, summary.CriticalCount));
        // Violations are grouped per rule name, so Hours appears once for its two violations.
        Assert.Equal(["Hours", "Size"], summary.ByRule.Select(r => r.RuleName));
        // With no rule enabled there is nothing to be clean against, so CleanPercent is null
        // rather than a number.
        Assert.Null(DisciplineSummaryCalculator.Calculate(trades, [], checklists, anyRuleEnabled: false).CleanPercent);
    }
}
