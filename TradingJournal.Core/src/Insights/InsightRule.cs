namespace TradingJournal.Core.Insights;

/// <summary>
/// Represents a rule definition for generating insights.
/// </summary>
public sealed record InsightRule
{
    /// <summary>
    /// Unique identifier for the rule.
    /// </summary>
    public int Id { get; init; }

    /// <summary>
    /// The type of insight this rule generates.
    /// </summary>
    public InsightType RuleType { get; init; }

    /// <summary>
    /// Human-readable name/description of the rule.
    /// </summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Configurable parameters for this rule.
    /// </summary>
    public object Params { get; init; } = new();

    /// <summary>
    /// Whether this rule is enabled for execution.
    /// </summary>
    public bool IsEnabled { get; init; } = true;
}
