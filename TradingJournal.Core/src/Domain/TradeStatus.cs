/*
 * Whether a trade is still open or has closed. The numbers are the ones the trades table reads
 * 'open' and 'closed' back as, so they must not change.
 */
namespace TradingJournal.Core.Domain;

public enum TradeStatus
{
    Open = 1,
    Closed = 2
}
