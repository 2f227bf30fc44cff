/*
 * Measures how far an equity curve falls below its running peak, then reports the deepest loss in
 * minor units and as a fraction, the longest run of points under water, whether the last point is
 * still under water, and how many points the climb back from the deepest trough took. Calculate
 * builds the curve from trades and delegates. The two-argument CalculateFromCurve reuses the
 * starting balance as the peak baseline, and the three-argument overload does a single pass that
 * yields the underwater series. A second scan counts the recovery once the deepest trough is
 * known.
 */
using TradingJournal.Core.Domain;

namespace TradingJournal.Core.Analytics;

/// <summary>
/// Summary of the equity drawdown path: the worst peak-to-trough loss, how long the account spent under
/// water, how long it took to recover from the deepest trough, and the full underwater profile for
/// charting (an equity view's underwater area traces exactly this series).
/// </summary>
public sealed record DrawdownAnalysis
{
    /// <summary>The analysis of an empty curve: no drawdown and no underwater points.</summary>
    public static DrawdownAnalysis Empty { get; } = new();

    /// <summary>Largest peak-to-trough decline observed, in minor units (zero if equity never fell).</summary>
    public long MaxDrawdownMinor { get; init; }

    /// <summary>
    /// The maximum drawdown as a fraction of the running peak, when the account has a starting balance.
    /// <see langword="null"/> on a zero-based <see cref="EquityCurve"/>, where the value is equity itself
    /// and a percentage against it is meaningless.
    /// </summary>
    public double? MaxDrawdownPercent { get; init; }

    /// <summary>
    /// Longest consecutive run of trades ending below the then-running equity peak — the measure a
    /// prop-firm payout reviewer reads as "how bad did it get?".
    /// </summary>
    public int LongestDrawdownTrades { get; init; }

    /// <summary>
    /// Trades taken after the deepest trough until equity regained the pre-drawdown peak, or
    /// <see langword="null"/> when no drawdown occurred or equity never regained the peak so far (the
    /// account is still recovering); the time-to-recovery measure a prop firm checks before granting a
    /// payout.
    /// </summary>
    public int? RecoveryTradesAfterDeepestLoss { get; init; }

    /// <summary>Whether the curve currently ends below its running peak — still under water at the latest trade.</summary>
    public bool IsInDrawdown { get; init; }

    /// <summary>
    /// The underwater profile: one point per curve entry with the drawdown below the running peak at that
    /// moment (always zero at a fresh peak). Index 0 is the baseline and never carries a drawdown.
    /// </summary>
    public IReadOnlyList<UnderwaterPoint> Underwater { get; init; } = Array.Empty<UnderwaterPoint>();

    /// <summary>Drawdown analysis of a closed-trade stream — builds the curve once and analyses it.</summary>
    /// <param name="trades">Trades in insertion order.</param>
    /// <param name="startingBalanceMinor">Baseline at index 0; percentages turn on only when positive.</param>
    public static DrawdownAnalysis Calculate(IEnumerable<Trade> trades, long startingBalanceMinor = 0)
        => CalculateFromCurve(EquityCurve.Build(trades, startingBalanceMinor), startingBalanceMinor);

    /// <summary>
    /// Drawdown analysis of an already-built equity curve — both the peak-to-trough and the percentages
    /// measure against the curve's own baseline, which is what a caller that detects stagnation without
    /// a starting balance needs.
    /// </summary>
    /// <param name="equityCurve">The curve from <see cref="EquityCurve.Build"/> or an equivalent source.</param>
    /// <param name="startingBalanceMinor">Baseline at index 0; percentages turn on only when positive.</param>
    public static DrawdownAnalysis CalculateFromCurve(
        IReadOnlyList<EquityPoint> equityCurve, long startingBalanceMinor = 0)
        => CalculateFromCurve(equityCurve, startingBalanceMinor, startingBalanceMinor);

    /// <summary>
    /// Drawdown analysis of an equity curve with the percentage baseline decoupled from the first point's
    /// equity — the <c>/api/risk</c> shape, whose curve <em>starts before</em> the filtered window and so
    /// cannot reuse its own first point as the account balance.
    /// </summary>
    /// <param name="equityCurve">The curve; in-window points may sit below <paramref name="baselineMinor"/>.</param>
    /// <param name="baselineMinor">
    /// The equity running peak starts from, so the first in-window point draws its real drawdown below the
    /// carry-in equity (<c>/api/drawdown</c> passes the zero-based start, where index 0 draws zero).
    /// </param>
    /// <param name="accountStartingBalanceMinor">
    /// The account's starting balance — percentages turn on only when positive.
    /// </param>
    public static DrawdownAnalysis CalculateFromCurve(
        IReadOnlyList<EquityPoint> equityCurve, long baselineMinor, long accountStartingBalanceMinor)
    {
        // An empty curve returns the shared Empty instance, so the later underwater[^1] lookup
        // always has at least one point.
        ArgumentNullException.ThrowIfNull(equityCurve);
        if (equityCurve.Count == 0)
        {
            return Empty;
        }

        // Percentages need a positive account balance; otherwise the values are P&L and every
        // percent stays null.
        bool asPercent = accountStartingBalanceMinor > 0;
        var underwater = new List<UnderwaterPoint>(equityCurve.Count);
        // The running peak starts at the baseline rather than at the first point, so a first point
        // below the carry-in equity already shows a drawdown.
        long peak = baselineMinor;
        long maxDrawdown = 0;
        double maxDrawdownPercent = 0;
        int troughIndex = 0;
        // peakAtMax keeps the peak that was in force at the deepest trough, because later peaks
        // overwrite peak.
        long peakAtMax = peak;
        int longest = 0, run = 0;

        foreach (var point in equityCurve)
        {
            // Equity equal to the peak leaves it unchanged but still yields a zero drawdown, which
            // ends a run.
            if (point.EquityMinor > peak)
            {
                peak = point.EquityMinor;
            }

            long drawdown = peak - point.EquityMinor;
            // Percent is also null whenever the running peak is zero or negative, which avoids
            // dividing by it or flipping the sign. For example, a peak of 1200 and equity of 900
            // give a drawdown of 300 and 0.25.
            double? percent = asPercent && peak > 0 ? (double)drawdown / peak : null;
            underwater.Add(new UnderwaterPoint(point.Index, drawdown, percent));

            // run counts consecutive underwater points, and any zero drawdown resets it. With
            // drawdowns 0, 0, 300, 100, 0 the longest run is 2.
            if (drawdown > 0)
            {
                run++;
                longest = Math.Max(longest, run);
            }
            else
            {
                run = 0;
            }

            // The strict comparison keeps the earliest of equally deep troughs; troughIndex records
            // that trough's curve index.
            if (drawdown > maxDrawdown)
            {
                maxDrawdown = drawdown;
                troughIndex = point.Index;
                peakAtMax = peak;
            }

            // The largest percent is tracked on its own, so when peaks differ it can come from a
            // different point than the largest minor-unit drawdown.
            if (percent is double p && p > maxDrawdownPercent)
            {
                maxDrawdownPercent = p;
            }
        }

        // Recovery is only sought when some drawdown occurred, so a curve that never fell reports
        // null rather than zero.
        return new DrawdownAnalysis
        {
            MaxDrawdownMinor = maxDrawdown,
            MaxDrawdownPercent = asPercent ? maxDrawdownPercent : null,
            LongestDrawdownTrades = longest,
            RecoveryTradesAfterDeepestLoss = maxDrawdown == 0
                ? null
                : CountRecoveryTrades(equityCurve, troughIndex, peakAtMax),
            IsInDrawdown = underwater[^1].DrawdownMinor > 0,
            Underwater = underwater,
        };
    }

    /// <summary>
    /// Rescans the whole curve and returns the distance from the trough to the first later point
    /// whose equity reaches the peak in force at that trough. It compares EquityPoint.Index values,
    /// so it relies on indices growing along the curve. In the example, a trough at index 2 under a
    /// 1200 peak and equity of 1250 at index 4 give 2.
    /// </summary>
    private static int? CountRecoveryTrades(IReadOnlyList<EquityPoint> equityCurve, int troughIndex, long peakToRegain)
    {
        foreach (var point in equityCurve)
        {
            if (point.Index > troughIndex && point.EquityMinor >= peakToRegain)
            {
                return point.Index - troughIndex;
            }
        }

        // Reached when equity never regained that peak, meaning the account is still recovering.
        return null;
    }
}
