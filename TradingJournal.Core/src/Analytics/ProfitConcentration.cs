/*
 * Reports what fraction of the total from closed winning trades comes from the three largest wins.
 */
using TradingJournal.Core.Domain;

namespace TradingJournal.Core.Analytics;

/// <summary>Measures how profits are distributed across relatively few winning trades.</summary>
public static class ProfitConcentration
{
    /// <summary>Fraction of gross profit contributed by the three largest winners.</summary>
    public static double? TopThreeShareOfGrossProfit(IEnumerable<Trade> trades)
    {
        ArgumentNullException.ThrowIfNull(trades);
        var wins = trades.Where(trade => trade.Status == TradeStatus.Closed && trade.NetPnlMinor is > 0)
                         .Select(trade => trade.NetPnlMinor!.Value)
                         .OrderByDescending(value => value)
                         .ToList();
        if (wins.Count == 0) return null;
        var total = wins.Sum();
        // For example, wins of 50, 30, 10 and 10 give 90/100 = 0.9; with three or fewer wins the
        // result is 1.
        return (double)wins.Take(3).Sum() / total;
    }
}
