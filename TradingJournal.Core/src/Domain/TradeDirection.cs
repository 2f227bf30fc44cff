/*
 * The side a trade is on. The numbers are the ones the trades table reads 'long' and 'short'
 * back as, so they must not change.
 */
namespace TradingJournal.Core.Domain;

public enum TradeDirection
{
    /// <summary>Opened with a buy.</summary>
    Long = 1,

    /// <summary>Opened with a sell.</summary>
    Short = 2
}
