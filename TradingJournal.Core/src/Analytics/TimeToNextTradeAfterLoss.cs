/*
 * For each closed losing trade, measures the minutes from its close to the opening of the next
 * trade by close time, and averages them.
 */
using TradingJournal.Core.Domain;

namespace TradingJournal.Core.Analytics;

/// <summary>Exit-to-next-entry gaps immediately after losing trades.</summary>
public sealed record TimeToNextTradeAfterLoss
{
    /// <summary>
    /// Shared result with no intervals and a null average.
    /// </summary>
    public static TimeToNextTradeAfterLoss Empty { get; } = new();

    public IReadOnlyList<double> IntervalsMinutes { get; init; } = Array.Empty<double>();
    public double? AverageMinutes { get; init; }

    public static TimeToNextTradeAfterLoss Calculate(IEnumerable<Trade> trades)
    {
        ArgumentNullException.ThrowIfNull(trades);
        var ordered = trades.Where(trade => trade.Status == TradeStatus.Closed && trade.ClosedAt.HasValue && trade.NetPnlMinor.HasValue)
                            .OrderBy(trade => trade.ClosedAt!.Value)
                            .ThenBy(trade => trade.Id)
                            .ToList();
        if (ordered.Count < 2) return Empty;

        var intervals = new List<double>();
        for (var i = 0; i < ordered.Count - 1; i++)
        {
            var current = ordered[i];
            // Zero counts as not a loss, so break-even trades are skipped.
            if (current.NetPnlMinor!.Value >= 0) continue;
            var next = ordered[i + 1];
            // The next trade is the next one to close, so the gap is negative when it opened
            // before this loss closed.
            intervals.Add((next.OpenedAt - current.ClosedAt!.Value).TotalMinutes);
        }

        return new TimeToNextTradeAfterLoss { IntervalsMinutes = intervals, AverageMinutes = intervals.Count == 0 ? null : intervals.Average() };
    }
}
