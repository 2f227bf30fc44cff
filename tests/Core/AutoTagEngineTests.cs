/*
 * Automatic tag rules evaluated against a trade.
 */
using TradingJournal.Core.Domain;
using TradingJournal.Core.Tagging;
using static TradingJournal.Tests.Core.TestTrades;

namespace TradingJournal.Tests.Core;

public class AutoTagEngineTests
{
    [Fact]
    public void Evaluate_flags_each_habit_the_trade_shows()
    {
        // A win, then two losses of size 1; the candidate opens 14:25 UTC, 5 minutes after the
        // last loss closed, with size 5 and no stop.
        Trade[] prior = [Closed(1, 50, 0), Closed(2, -100, 10), Closed(3, -100, 20)];
        var candidate = Open(9, 25, quantity: 5);
        TagRule[] rules =
        [
            new() { Id = 1, RuleType = TagRuleType.NoStopLoss, Params = new NoStopLossParams() },
            new() { Id = 2, RuleType = TagRuleType.OversizedVsMedian, Params = new OversizedVsMedianParams(2, 3) },
            new() { Id = 3, RuleType = TagRuleType.RevengeReentry, Params = new RevengeReentryParams(15) },
            new() { Id = 4, RuleType = TagRuleType.SizeUpAfterLosses, Params = new SizeUpAfterLossesParams(2) },
            new() { Id = 5, RuleType = TagRuleType.OutsideTypicalHours, Params = new OutsideTypicalHoursParams(new(9, 30), new(14, 0), "UTC") },
            new() { Id = 6, RuleType = TagRuleType.NoStopLoss, Params = new NoStopLossParams(), IsEnabled = false },
        ];

        var results = AutoTagEngine.Evaluate(candidate, prior, rules);

        Assert.Equal<TagRuleResultDetail>(
        [
            new NoStopLossDetail(),
            new OversizedVsMedianDetail(5, 2, 1, 2, 3),
            new RevengeReentryDetail(5, 15, 3, Start.AddMinutes(20)),
            new SizeUpAfterLossesDetail(5, 1, 2, 2),
            new OutsideTypicalHoursDetail("14:25", "09:30", "14:00", "UTC"),
        ], results.Select(r => r.Detail));
        Assert.Equal([1, 2, 3, 4, 5], results.Select(r => r.TagRuleId));

        // With a stop, the old size and 15 minutes after the loss, none of the first four fires.
        var calm = candidate with { StopLossPrice = 1, Quantity = 1, OpenedAt = Start.AddMinutes(35) };
        Assert.Empty(AutoTagEngine.Evaluate(calm, prior, rules[..4]));
        // Nor does the hours rule when its window spans midnight and holds 14:35.
        TagRule overnight = new() { Id = 7, RuleType = TagRuleType.OutsideTypicalHours, Params = new OutsideTypicalHoursParams(new(22, 0), new(15, 0), "UTC") };
        Assert.Empty(AutoTagEngine.Evaluate(calm, prior, [overnight]));
    }
}
