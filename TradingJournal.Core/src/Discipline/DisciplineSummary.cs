/*
 * An immutable record of the computed discipline figures for one set of trades, filled by a single
 * object initializer in the calculator. Percentages and Level stay null when they cannot be
 * computed, and the three breakdown lists default to empty collections.
 */
namespace TradingJournal.Core.Discipline;

/// <summary>The screen-ready discipline read-model for one trade set. Percentages are nullable
/// where the denominator can be zero (a percentage with an empty denominator is null, never 0).
/// Severity totals use 1/0.5/0.1.</summary>
public sealed record DisciplineSummary
{
    /// <summary>
    /// CleanTradeCount plus ViolatedTradeCount always equals this total.
    /// </summary>
    public int TradeCount { get; init; }
    public double? CleanPercent { get; init; }
    public int CleanTradeCount { get; init; }
    public int ViolatedTradeCount { get; init; }
    public double? ChecklistPercent { get; init; }
    /// <summary>
    /// ChecklistApplicableCount, NoStrategyCount and NoRequiredItemsCount together add up to
    /// TradeCount.
    /// </summary>
    public int ChecklistApplicableCount { get; init; }
    public int ChecklistCompleteCount { get; init; }
    public int NoStrategyCount { get; init; }
    public int NoRequiredItemsCount { get; init; }

    // Verdict percentage + band. Null (not 0, not excellent) when GoodUnits + BadUnits == 0.
    public double? VerdictPercent { get; init; }
    public DisciplineLevel? Level { get; init; }
    /// <summary>
    /// VerdictPercent is 100 × GoodUnits / (GoodUnits + BadUnits).
    /// </summary>
    public double GoodUnits { get; init; }
    public double BadUnits { get; init; }

    /// <summary>
    /// CriticalCount counts only "critical" rows, while ViolationCount counts every row in the
    /// period, including unrecognised severities.
    /// </summary>
    public int CriticalCount { get; init; }
    public int ViolationCount { get; init; }
    /// <summary>
    /// Holds only severities that have at least one violation.
    /// </summary>
    public IReadOnlyList<(string Severity, int Count)> BySeverity { get; init; } = [];
    public IReadOnlyList<RuleBreakdownRow> ByRule { get; init; } = [];
    public IReadOnlyList<StrategyChecklistRow> ByStrategy { get; init; } = [];

    /// <summary>The all-zero identity — no trades, no violations, null percentages. Used as the
    /// safe default when no trade falls in the queried period.</summary>
    public static readonly DisciplineSummary Empty = new();
}
