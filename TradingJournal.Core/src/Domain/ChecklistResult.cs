/*
 * Records whether a checklist item, by ChecklistItemId, was met for the trade given by TradeId.
 */
namespace TradingJournal.Core.Domain;

public sealed record ChecklistResult
{
    public int TradeId { get; init; }
    public int ChecklistItemId { get; init; }
    public bool IsMet { get; init; }
    public string ItemTextSnapshot { get; init; } = string.Empty;
}
