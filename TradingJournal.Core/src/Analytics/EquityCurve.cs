/*
 * Turns closed trades with a known net result into a running balance, and also finds the balance
 * just before a chosen subset of trades. Both methods order trades by close time, falling back to
 * open time, then by id, so BaselineBefore lines up with the curve just before the subset's
 * earliest trade.
 */
using TradingJournal.Core.Domain;

namespace TradingJournal.Core.Analytics;

/// <summary>One realized step of an equity curve.</summary>
public sealed record EquityPoint(int Index, int TradeId, DateTimeOffset ClosedAt, string TradingDay, long NetPnlMinor, long EquityMinor)
{
    /// <summary>Chart position: the curve index.</summary>
    public double X => Index;

    /// <summary>Chart value: the equity in money units.</summary>
    public double Y => EquityMinor / 100.0;
}

/// <summary>Builds account equity from realized trade outcomes.</summary>
public static class EquityCurve
{
    /// <summary>Creates points in close-time order, using trade id as a stable tie-break.</summary>
    public static IReadOnlyList<EquityPoint> Build(IEnumerable<Trade> trades, long startingBalanceMinor = 0)
    {
        ArgumentNullException.ThrowIfNull(trades);
        var points = new List<EquityPoint>();
        // Running total in minor units; for example, a start of 1000 with results +200 then -50
        // gives points of 1200 and 1150.
        var equity = startingBalanceMinor;
        var index = 0;

        foreach (var trade in trades.Where(trade => trade.Status == TradeStatus.Closed && trade.NetPnlMinor is not null)
                                      .OrderBy(trade => trade.ClosedAt ?? trade.OpenedAt)
                                      .ThenBy(trade => trade.Id))
        {
            var pnl = trade.NetPnlMinor!.Value;
            equity += pnl;
            // Incremented before use, so the first point has Index 1.
            index++;
            points.Add(new EquityPoint(index, trade.Id, trade.ClosedAt ?? trade.OpenedAt, trade.TradingDay, pnl, equity));
        }

        return points;
    }

    /// <summary>Returns the closed-equity balance immediately before an exact selection.</summary>
    public static long BaselineBefore(IEnumerable<Trade> all, IEnumerable<Trade> selection, long startingBalanceMinor)
    {
        ArgumentNullException.ThrowIfNull(all);
        ArgumentNullException.ThrowIfNull(selection);
        // Earliest closed trade of the selection under the curve ordering; open trades in the
        // selection are ignored.
        var first = Closed(selection).OrderBy(Order).ThenBy(trade => trade.Id).FirstOrDefault();
        if (first is null)
        {
            // An empty selection, or one with no closed trades, leaves the starting balance as it
            // is.
            return startingBalanceMinor;
        }

        var firstAt = Order(first);
        // Only trades strictly earlier than the first selected one are added; at an equal time the
        // lower id counts as earlier, mirroring the ThenBy in Build.
        return startingBalanceMinor + Closed(all)
            .Where(trade => Order(trade) < firstAt || (Order(trade) == firstAt && trade.Id < first.Id))
            .Sum(trade => trade.NetPnlMinor ?? 0);
    }

    private static IEnumerable<Trade> Closed(IEnumerable<Trade> trades) => trades.Where(trade => trade.Status == TradeStatus.Closed);
    private static DateTimeOffset Order(Trade trade) => trade.ClosedAt ?? trade.OpenedAt;
}
