/*
 * The side of one broker fill; a buy opens a long and a sell opens a short.
 */
namespace TradingJournal.Core.Import;

public enum ExecutionSide
{
    Buy,
    Sell
}
