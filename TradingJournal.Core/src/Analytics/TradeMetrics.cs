/*
 * Turns a set of trades into one immutable metrics record in a single pass. Trades without a net
 * P&L are filtered out and the rest are sorted by close moment. One loop then accumulates counts,
 * sums and running streaks, and the averages and ratios are derived from those totals at the end.
 * The Empty instance doubles as the result for a set with no usable trades.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TradingJournal.Core.Domain;

namespace TradingJournal.Core.Analytics;

/// <summary>
/// The headline statistics for a set of trades -- the numbers the dashboard shows. Every field is computed
/// here, nowhere else, so the dashboard, the journal and the exported report all show the same figures.
/// </summary>
/// <remarks>
/// <para>Money is in whole minor units, taken as each trade reports it.</para>
/// <para>
/// <c>GrossPnlMinor</c> is the P&amp;L BEFORE costs. It is the sum of each trade's own gross P&amp;L, and for
/// a trade that has none it falls back to that trade's net P&amp;L plus its commission and swap.
/// </para>
/// <para>
/// <c>GrossLossMinor</c>, <c>AverageLossMinor</c> and <c>ProfitFactor</c> all take a magnitude view of
/// losses -- the money lost, unsigned -- because a negative number divided out would make the ratio and the
/// average meaningless (a "ratio" that shrinks as the loss grows, an average that reads negative).
/// </para>
/// <para>
/// Longest winning and losing streaks are counted over the set in CLOSE-moment order (open moment for a
/// trade with no close), with a breakeven trade RESETTING both counters to zero -- it is neither a win nor a
/// loss. A set with no wins reports <c>LongestWinStreak == 0</c>.
/// </para>
/// <para>
/// <c>CommissionShareOfGrossPnl</c> is null whenever the gross P&amp;L is not a positive number: a breakeven
/// set or an all-losing set. It is 0 when there are no commissions at all -- still a real share (zero of the
/// gross is commission), not a "not applicable".
/// </para>
/// </remarks>
public sealed record TradeMetrics
{
    public int TradeCount { get; init; }

    public int WinCount { get; init; }

    public int LossCount { get; init; }

    public int BreakEvenCount { get; init; }

    public long NetPnlMinor { get; init; }

    public long GrossPnlMinor { get; init; }

    public long CommissionMinor { get; init; }

    public long GrossProfitMinor { get; init; }

    public long GrossLossMinor { get; init; }

    public double? WinRate { get; init; }

    public long? AverageWinMinor { get; init; }

    public long? AverageLossMinor { get; init; }

    public double? ProfitFactor { get; init; }

    public long? ExpectancyMinor { get; init; }

    public int LongestWinStreak { get; init; }

    public int LongestLossStreak { get; init; }

    public double? CommissionShareOfGrossPnl { get; init; }

    /// <summary>The zero value -- no trades at all, every rate null rather than zero (see <see cref="Calculate"/>).</summary>
    public static TradeMetrics Empty { get; } = new();

    /// <summary>
    /// TradeCount and every rate here cover only trades whose NetPnlMinor has a value; the others
    /// are left out, so a set made only of such trades returns Empty.
    /// </summary>
    public static TradeMetrics Calculate(IEnumerable<Trade> trades)
    {
        ArgumentNullException.ThrowIfNull(trades);
        // Sorting matters only to the streak counters; the counts and sums would come out the same
        // in any order.
        var list = trades
            .Where(trade => trade.NetPnlMinor.HasValue)
            // Ordered by close moment (open moment for a trade with no close), then by Id so trades sharing
            // a moment always come out in the same order.
            .OrderBy(trade => trade.ClosedAt ?? trade.OpenedAt)
                .ThenBy(trade => trade.Id)
            .ToList();
        if (list.Count == 0)
        {
            return Empty;
        }

        var wins = 0;
        var losses = 0;
        var breakEven = 0;
        long netSum = 0;
        long grossSum = 0;
        long commissionSum = 0;
        long grossProfit = 0;
        long grossLoss = 0;
        var longestWinStreak = 0;
        var longestLossStreak = 0;
        var currentWinStreak = 0;
        var currentLossStreak = 0;

        foreach (var trade in list)
        {
            // The filter above guarantees a value here, so the null-forgiving read cannot throw.
            var net = trade.NetPnlMinor!.Value;
            netSum += net;
            commissionSum += trade.CommissionMinor;
            // Example: a trade with no gross of its own, net -50, commission 10 and swap 5 adds
            // -50 + 10 + 5 = -35 to the gross sum.
            grossSum += trade.GrossPnlMinor ?? (net + trade.CommissionMinor + trade.SwapMinor);

            // The sign of the net alone decides the class, and a net of exactly 0 falls to default
            // as a breakeven.
            switch (net)
            {
                case > 0:
                    wins++;
                    grossProfit += net;
                    currentWinStreak++;
                    currentLossStreak = 0;
                    break;
                case < 0:
                    losses++;
                    // Loss totals are kept positive, so a trade at -40 adds 40.
                    grossLoss += -net;
                    currentLossStreak++;
                    currentWinStreak = 0;
                    break;
                default:
                    breakEven++;
                    currentWinStreak = 0;
                    currentLossStreak = 0;
                    break;
            }
            // The maxima are taken after every trade, so a run lasting to the end of the list
            // still counts; for win, win, breakeven, win the longest win streak is 2.
            longestWinStreak = Math.Max(longestWinStreak, currentWinStreak);
            longestLossStreak = Math.Max(longestLossStreak, currentLossStreak);
        }

        // WinRate is never null here because the list is non-empty. Averages round half away from
        // zero: a gross profit of 5 over 2 wins gives 3, and a net sum of -7 over 2 trades gives
        // an expectancy of -4. ProfitFactor is null when nothing was lost, because that division
        // would be by zero.
        return new TradeMetrics
        {
            TradeCount = list.Count,
            WinCount = wins,
            LossCount = losses,
            BreakEvenCount = breakEven,
            NetPnlMinor = netSum,
            GrossPnlMinor = grossSum,
            CommissionMinor = commissionSum,
            GrossProfitMinor = grossProfit,
            GrossLossMinor = grossLoss,
            WinRate = (double)wins / list.Count,
            AverageWinMinor = wins == 0 ? null : (long)Math.Round((double)grossProfit / wins, MidpointRounding.AwayFromZero),
            AverageLossMinor = losses == 0 ? null : (long)Math.Round((double)grossLoss / losses, MidpointRounding.AwayFromZero),
            ProfitFactor = grossLoss == 0 ? null : (double)grossProfit / grossLoss,
            ExpectancyMinor = (long)Math.Round((double)netSum / list.Count, MidpointRounding.AwayFromZero),
            LongestWinStreak = longestWinStreak,
            LongestLossStreak = longestLossStreak,
            CommissionShareOfGrossPnl = grossSum <= 0 ? null : (double)commissionSum / grossSum,
        };
    }
}
