/*
 * Why the insights page shows no card; the page names each reason in its own empty-state line.
 */
namespace TradingJournal.App.ViewModels;

/// <summary>The reason <see cref="InsightsViewModel"/> has no card to show.</summary>
public enum InsightsEmptyReason
{
    None,
    NoTrades,
    NoClosedTrades,
    RulesOff,
    PremiseMissing,
    NotEnoughData,
    NothingNotable,
}
