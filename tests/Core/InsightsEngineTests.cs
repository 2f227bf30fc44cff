/*
 * Insight rules run over a period's trades: cards ranked by score and the flags that explain an
 * empty result.
 */
using TradingJournal.Core.Domain;
using TradingJournal.Core.Insights;
using static TradingJournal.Tests.Core.TestTrades;

namespace TradingJournal.Tests.Core;

public class InsightsEngineTests
{
    // Two losses, then four wins in a row.
    private static readonly Trade[] Period =
    [
        Closed(1, -100, 1), Closed(2, -50, 2), Closed(3, 400, 3), Closed(4, 100, 4), Closed(5, 50, 5), Closed(6, 30, 6),
    ];

    [Fact]
    public void Evaluate_ranks_the_cards_of_every_rule_that_fires()
    {
        InsightRule[] rules =
        [
            new() { Id = 30, RuleType = InsightType.ProfitConcentration, Params = new ProfitConcentrationParams(3, 0.5) },
            new() { Id = 20, RuleType = InsightType.CurrentStreak, Params = new CurrentStreakParams(3, 2) },
            new() { Id = 10, RuleType = InsightType.DisciplineGap, Params = new DisciplineGapParams(2, 0.2) },
            new() { Id = 40, RuleType = InsightType.SessionHoursCheck, Params = new SessionHoursCheckParams(2, 10) },
        ];

        // Trades 1 and 2 carry violations; there is no outside-hours tag.
        var evaluation = InsightsEngine.Evaluate(Period, new HashSet<int> { 1, 2 }, null, rules);

        Assert.Equal([10, 20, 30], evaluation.Cards.Select(c => c.RuleId));
        // Violating trades average -75 against 145: (145 + 75) * 2 = 440 of the 430 net.
        Assert.Equal(new DisciplineGapDetail(2, 4, -75, 145, 440d / 430), evaluation.Cards[0].Detail);
        Assert.Equal(new CurrentStreakDetail(true, 4, 4, IsCurrentLongest: true), evaluation.Cards[1].Detail);
        Assert.Equal(new ProfitConcentrationDetail(4, 550d / 580), evaluation.Cards[2].Detail);
        Assert.True(evaluation.AnyRuleEvaluated && evaluation.AnyRuleRan && evaluation.AnyRuleHadEnoughData);

        var premiseMissing = InsightsEngine.Evaluate(Period, new HashSet<int>(), null, rules[3..]);
        Assert.Equal((0, true, false), (premiseMissing.Cards.Count, premiseMissing.AnyRuleEvaluated, premiseMissing.AnyRuleRan));
    }
}
