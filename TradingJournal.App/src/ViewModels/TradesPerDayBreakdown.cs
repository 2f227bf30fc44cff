/*
 * Groups trades by trading day for the trades-per-day chart: one point per day, in day order, with
 * the day's trade count and summed net P&L (a trade with no net result adds nothing to the sum).
 */
using TradingJournal.Core.Analytics;
using TradingJournal.Core.Domain;

namespace TradingJournal.App.ViewModels;

internal static class TradesPerDayBreakdown
{
    public static IReadOnlyList<TradesPerDayPoint> Build(IReadOnlyList<Trade> trades)
    {
        ArgumentNullException.ThrowIfNull(trades);
        // TradingDay is yyyy-MM-dd text, so ordinal order is day order.
        return trades
            .GroupBy(trade => trade.TradingDay)
            .OrderBy(day => day.Key, StringComparer.Ordinal)
            .Select((day, index) => new TradesPerDayPoint(day.Key, day.Count(), day.Sum(trade => trade.NetPnlMinor ?? 0)) { X = index + 1 })
            .ToList();
    }
}
