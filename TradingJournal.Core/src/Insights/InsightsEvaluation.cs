/*
 * Holds the outcome of one pass over the insight rules: the cards produced and three flags about
 * the rules.
 */
namespace TradingJournal.Core.Insights;

/// <summary>
/// Result of evaluating the insight rules: the produced cards plus flags describing whether any
/// rule was evaluated, ran, and had enough data.
/// </summary>
public sealed record InsightsEvaluation(
    IReadOnlyList<InsightCard> Cards,
    bool AnyRuleEvaluated,
    bool AnyRuleRan,
    bool AnyRuleHadEnoughData)
{
    /// <summary>
    /// A single shared instance with no cards and every flag false.
    /// </summary>
    public static InsightsEvaluation Empty { get; } = new(Array.Empty<InsightCard>(), false, false, false);
}
