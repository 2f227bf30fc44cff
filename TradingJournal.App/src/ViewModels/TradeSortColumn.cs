/*
 * The trade-list columns a header click can sort by. The names are stored as text in the
 * "ui.trades.sort" setting, so they must not be renamed.
 */
namespace TradingJournal.App.ViewModels;

/// <summary>A sortable column of the trade list.</summary>
public enum TradeSortColumn
{
    Day,
    Opened,
    Closed,
    Symbol,
    Side,
    Quantity,
    Entry,
    Exit,
    Net,
}
