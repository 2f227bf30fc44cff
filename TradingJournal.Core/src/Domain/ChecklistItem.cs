/*
 * Defines one checklist line linked to a strategy by StrategyId, with required and archived flags.
 */
namespace TradingJournal.Core.Domain;

public sealed record ChecklistItem
{
    public int Id { get; init; }
    public int StrategyId { get; init; }
    public string Text { get; init; } = string.Empty;
    public int SortOrder { get; init; }
    public bool IsRequired { get; init; }
    public bool IsArchived { get; init; }
}
