/*
 * Builds a DisciplineSummary from trades, violation rows, per-trade checklist counts keyed by
 * trade id, and a flag saying whether any rule is enabled. Violations are first narrowed to the
 * given trades, and every later figure uses that filtered list. A trade counts for checklist
 * figures only when its id is a key in the counts dictionary. The verdict merges checklist units
 * and weighted violations into one ratio, and Band turns the rounded ratio into a level. It keeps
 * no state between calls.
 */
using TradingJournal.Core.Domain;

namespace TradingJournal.Core.Discipline;

/// <summary>Calculates the screen-ready discipline read-model from already-loaded trades,
/// violations, and checklist counts. No I/O, no evaluator object. Severity totals
/// are recomputed from the caller's violation rows with fixed 1/0.5/0.1 weights. Every percentage
/// that would divide by zero is null (never 0); band boundaries round half away from zero
/// (79.5 → Excellent).</summary>
public static class DisciplineSummaryCalculator
{
    public const int ExcellentThreshold = 80;
    public const int GoodThreshold = 60;
    public const int ModerateThreshold = 40;
    public const int LowThreshold = 20;
    public const double CriticalViolationWeight = 1.0;
    public const double WarningViolationWeight = 0.5;
    public const double InfoViolationWeight = 0.1;

    /// <summary>
    /// Fixes the row order of BySeverity; a severity outside this list gets no row there.
    /// </summary>
    private static readonly string[] SeverityOrder = ["critical", "warning", "info"];

    public static DisciplineSummary Calculate(
        IReadOnlyList<Trade> periodTrades,
        IReadOnlyList<ActiveViolation> activeViolations,
        IReadOnlyDictionary<int, (int RequiredTotal, int CheckedOfRequired)> checklistItemCounts,
        bool anyRuleEnabled)
    {
        ArgumentNullException.ThrowIfNull(periodTrades);
        ArgumentNullException.ThrowIfNull(activeViolations);
        ArgumentNullException.ThrowIfNull(checklistItemCounts);

        // With no trades the shared Empty instance is returned, so every percentage and Level are
        // null whatever violations were passed.
        if (periodTrades.Count == 0) return DisciplineSummary.Empty;

        var tradeIds = periodTrades.Select(t => t.Id).ToHashSet();
        // Violations that belong to trades outside the period are dropped here.
        var violations = activeViolations.Where(v => tradeIds.Contains(v.TradeId)).ToList();
        // A trade with several violations counts once: with 10 trades and violations on trades 1,
        // 1 and 4, two trades are violated, eight are clean and CleanPercent is 80.
        int violatedTradeCount = violations.Select(v => v.TradeId).ToHashSet().Count;
        int cleanTradeCount = periodTrades.Count - violatedTradeCount;

        // When no rule is enabled, CleanPercent is null rather than 100.
        double? cleanPercent = anyRuleEnabled
            ? 100.0 * cleanTradeCount / periodTrades.Count : null;

        var applicable = periodTrades.Where(t => checklistItemCounts.ContainsKey(t.Id)).ToList();
        // A dictionary entry with RequiredTotal 0 counts as complete, because 0 equals 0.
        int checklistCompleteCount = applicable.Count(t =>
        {
            var counts = checklistItemCounts[t.Id];
            return counts.CheckedOfRequired == counts.RequiredTotal;
        });
        double? checklistPercent = applicable.Count > 0
            ? 100.0 * checklistCompleteCount / applicable.Count : null;
        int noStrategyCount = periodTrades.Count(t => t.StrategyId == null);
        // The remainder is trades that have a strategy but no dictionary entry. For example, 10
        // trades, 2 without a strategy and 5 applicable leave 3.
        int noRequiredItemsCount = periodTrades.Count - noStrategyCount - applicable.Count;

        double goodUnits = 0, badUnits = 0;
        foreach (var trade in applicable)
        {
            var counts = checklistItemCounts[trade.Id];
            int unsatisfied = counts.RequiredTotal - counts.CheckedOfRequired;
            goodUnits += counts.CheckedOfRequired;
            badUnits += unsatisfied;
            // A fully checked trade earns one extra good unit: 4 of 4 gives 5 good and 0 bad,
            // while 3 of 4 gives 3 good and 1 bad.
            if (unsatisfied == 0) goodUnits += 1;
        }

        foreach (var violation in violations)
        {
            // An unrecognised severity adds nothing to the bad units.
            badUnits += violation.Severity switch
            {
                "critical" => CriticalViolationWeight,
                "warning" => WarningViolationWeight,
                "info" => InfoViolationWeight,
                _ => 0.0
            };
        }

        double verdictTotalUnits = goodUnits + badUnits;
        // Example: 9 good and 1.5 bad gives about 85.7.
        double? verdictPercent =
            verdictTotalUnits > 0 ? 100.0 * goodUnits / verdictTotalUnits : null;
        // The percentage is rounded before banding: 59.5 becomes 60 (Good) while 59.4 becomes 59
        // (Moderate).
        DisciplineLevel? level = verdictPercent is double p
            ? Band(Math.Round(p, MidpointRounding.AwayFromZero)) : null;

        var bySeverity = SeverityOrder
            .Select(s => (Severity: s, Count: violations.Count(x => x.Severity == s)))
            .Where(row => row.Count > 0).ToList();

        // Name and severity come from the first row of each rule's group. Rows are sorted by
        // count, largest first, with ties broken by name in the current culture.
        var byRule = violations.GroupBy(v => v.RuleId)
            .Select(g => new RuleBreakdownRow
            {
                RuleId = g.Key,
                RuleName = g.First().RuleName,
                Severity = g.First().Severity,
                ViolationCount = g.Count()
            })
            .OrderByDescending(row => row.ViolationCount)
            .ThenBy(row => row.RuleName, StringComparer.CurrentCulture)
            .ToList();

        var byStrategy = applicable
            .GroupBy(t => t.StrategyId!.Value)
            .Select(g => new StrategyChecklistRow
            {
                StrategyId = g.Key,
                TradeCount = g.Count(),
                CompleteCount = g.Count(t =>
                {
                    var counts = checklistItemCounts[t.Id];
                    return counts.CheckedOfRequired == counts.RequiredTotal;
                })
            })
            .OrderByDescending(row => row.TradeCount)
            .ThenBy(row => row.StrategyId)
            .ToList();

        return new DisciplineSummary
        {
            TradeCount = periodTrades.Count,
            CleanPercent = cleanPercent,
            CleanTradeCount = cleanTradeCount,
            ViolatedTradeCount = violatedTradeCount,
            ChecklistPercent = checklistPercent,
            ChecklistApplicableCount = applicable.Count,
            ChecklistCompleteCount = checklistCompleteCount,
            NoStrategyCount = noStrategyCount,
            NoRequiredItemsCount = noRequiredItemsCount,
            VerdictPercent = verdictPercent,
            Level = level,
            GoodUnits = goodUnits,
            BadUnits = badUnits,
            CriticalCount = violations.Count(v => v.Severity == "critical"),
            ViolationCount = violations.Count,
            BySeverity = bySeverity,
            ByRule = byRule,
            ByStrategy = byStrategy
        };
    }

    /// <summary>
    /// Each threshold is an inclusive lower bound, so 80 is Excellent and anything under 20 is
    /// Critical.
    /// </summary>
    private static DisciplineLevel Band(double percent)
    {
        if (percent >= ExcellentThreshold) return DisciplineLevel.Excellent;
        if (percent >= GoodThreshold) return DisciplineLevel.Good;
        if (percent >= ModerateThreshold) return DisciplineLevel.Moderate;
        if (percent >= LowThreshold) return DisciplineLevel.Low;
        return DisciplineLevel.Critical;
    }
}
