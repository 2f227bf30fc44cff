/*
 * Converts one TradeMetrics and DrawdownAnalysis snapshot into fixed display strings, all computed
 * in the constructor. Every property is get-only, so the panel needs a new instance whenever the
 * statistics change. The helpers Money, Percent, Ratio, Trades and Minutes share one rule: a null
 * input becomes Strings.NotAvailable, never a zero. Numbers use the invariant culture, so the
 * digits do not depend on the system locale. The only shared state is _currency, which Money
 * appends to every amount.
 */
using System.Globalization;
using TradingJournal.App.Resources;
using TradingJournal.Core.Analytics;
using TradingJournal.Core.Trading;

namespace TradingJournal.App.ViewModels;

/// <summary>
/// Dane kafelków metryk — przeliczone z <see cref="TradeMetrics"/> i
/// <see cref="DrawdownAnalysis"/> na gotowe teksty (czyste, bez Avalonii).
/// Konwencja braków wyniku: brak wyniku nie jest zerem — tam, gdzie metryka jest
/// <c>null</c>, pokazujemy „—". Procenty drawdownu ≈ ESTYMACJA (patrz tooltip).
/// </summary>
public sealed class MetricsPanelViewModel
{
    /// <summary>
    /// Currency code, normalized once in the constructor and appended by Money to every amount.
    /// </summary>
    private readonly string _currency;

    public MetricsPanelViewModel(TradeMetrics metrics, DrawdownAnalysis drawdown,
        long startingBalanceMinor, string currency,
        double? topThreeShareOfGrossProfit = null, double? avgMinutesToNextTradeAfterLoss = null)
    {
        ArgumentNullException.ThrowIfNull(metrics);
        ArgumentNullException.ThrowIfNull(drawdown);
        // A whitespace-only currency is rejected here, so _currency is never empty.
        ArgumentException.ThrowIfNullOrWhiteSpace(currency);

        // For example, " pln " becomes "PLN".
        _currency = currency.Trim().ToUpperInvariant();

        // With zero trades, HasTrades is false, and this also suppresses the starting-balance hint
        // below.
        HasTrades = metrics.TradeCount > 0;

        NetPnl = Money(metrics.NetPnlMinor);
        // Both flags are false when the net result is exactly zero, so that case counts as neither
        // profit nor loss.
        IsNetProfit = metrics.NetPnlMinor > 0;
        IsNetLoss = metrics.NetPnlMinor < 0;

        TradeCount = metrics.TradeCount.ToString(CultureInfo.InvariantCulture);
        // Percent expects a fraction, not a percentage: 0.5 gives "50.00%".
        WinRate = Percent(metrics.WinRate);

        AverageWin = Money(metrics.AverageWinMinor);
        AverageLoss = Money(metrics.AverageLossMinor);
        // Ratio shows two decimals with no unit; for example, 1.5 gives "1.50".
        ProfitFactor = Ratio(metrics.ProfitFactor);
        Expectancy = Money(metrics.ExpectancyMinor);

        LongestWinStreak = metrics.LongestWinStreak.ToString(CultureInfo.InvariantCulture);
        LongestLossStreak = metrics.LongestLossStreak.ToString(CultureInfo.InvariantCulture);

        Commission = Money(metrics.CommissionMinor);
        CommissionShare = Percent(metrics.CommissionShareOfGrossPnl);

        MaxDrawdown = Money(drawdown.MaxDrawdownMinor);
        MaxDrawdownPercent = Percent(drawdown.MaxDrawdownPercent);
        LongestDrawdown = Trades(drawdown.LongestDrawdownTrades);
        // When there is no recovery count, the tile shows NotAvailable instead of a trade count,
        // following the rule that a missing result is not zero.
        Recovery = drawdown.RecoveryTradesAfterDeepestLoss is { } rec
            ? Trades(rec)
            : Strings.NotAvailable;

        // The hint shows only when there is data to mislead, which means at least one trade and a
        // starting balance of zero or less.
        ShowStartingBalanceHint = HasTrades && startingBalanceMinor <= 0;

        TopThreeShare = Percent(topThreeShareOfGrossProfit);
        AvgTimeToNextTradeAfterLoss = Minutes(avgMinutesToNextTradeAfterLoss);
    }

    public bool HasTrades { get; }

    public string NetPnl { get; }
    public bool IsNetProfit { get; }
    public bool IsNetLoss { get; }
    public string TradeCount { get; }
    public string WinRate { get; }
    public string AverageWin { get; }
    public string AverageLoss { get; }
    public string ProfitFactor { get; }
    public string Expectancy { get; }
    public string LongestWinStreak { get; }
    public string LongestLossStreak { get; }
    public string Commission { get; }
    public string CommissionShare { get; }
    public string MaxDrawdown { get; }
    public string MaxDrawdownPercent { get; }
    public string LongestDrawdown { get; }
    public string Recovery { get; }

    /// <summary>Starting balance ustawione na 0 — drawdown policzony od 0, mogący zawyżyć.</summary>
    public bool ShowStartingBalanceHint { get; }

    /// <summary>Share of gross profit held by the best 3 winning trades, in %.</summary>
    public string TopThreeShare { get; }

    /// <summary>Average minutes to the next trade after a losing one (tilt indicator); "—" when not available.</summary>
    public string AvgTimeToNextTradeAfterLoss { get; }

    /// <summary>
    /// Produces the MinorUnits.Format output, then a space, then the normalized currency code.
    /// </summary>
    private string Money(long? minor) =>
        minor is { } m ? MinorUnits.Format(m) + " " + _currency : Strings.NotAvailable;

    /// <summary>
    /// The share is scaled by 100 and rounded to two decimals: 0.12345 gives "12.35%".
    /// </summary>
    private static string Percent(double? share) =>
        share is { } s
            ? (s * 100d).ToString("0.00", CultureInfo.InvariantCulture) + "%"
            : Strings.NotAvailable;

    private static string Ratio(double? value) =>
        value is { } v ? v.ToString("0.00", CultureInfo.InvariantCulture) : Strings.NotAvailable;

    /// <summary>
    /// Only a count of exactly 1 uses the singular resource. Every other count, including 0, goes
    /// through the UnitTrades template with the number.
    /// </summary>
    private static string Trades(int count) =>
        count == 1 ? Strings.UnitTradeOne : Strings.Format(Strings.UnitTrades, count);

    /// <summary>
    /// The value is rounded to a whole number before formatting, with halves rounded away from
    /// zero: 2.5 gives 3 and 2.4 gives 2.
    /// </summary>
    private static string Minutes(double? value) =>
        value is { } v
            ? Strings.Format(Strings.UnitMinutes, Math.Round(v, MidpointRounding.AwayFromZero))
            : Strings.NotAvailable;
}
