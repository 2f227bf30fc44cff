/*
 * Turns prices into money by counting ticks between two prices, then multiplying by the
 * instrument's tick value in minor units and by the quantity, with one rounding at the end. Gross
 * P&L feeds net P&L, which subtracts commission and swap as positive costs. Net P&L divided by the
 * stop-based risk gives the R-multiple, and both risk and R-multiple come back null rather than
 * zero when no risk can be measured.
 */
using TradingJournal.Core.Domain;

namespace TradingJournal.Core.Trading;

/// <summary>
/// Profit, risk and distance in money, derived from the instrument's tick specification rather
/// than from an invented per-unit value.
/// </summary>
public static class PnlCalculator
{
    /// <summary>
    /// Gross profit or loss of a closed trade, before costs, at the instrument's real tick value.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// The instrument has no tick specification. Price difference times quantity is not a
    /// substitute, because one MNQ point is $2 and one gold point is $100.
    /// </exception>
    public static long CalculateGrossPnlMinor(
        Instrument instrument,
        TradeDirection direction,
        double quantity,
        double entryPrice,
        double exitPrice)
    {
        var (tickSize, tickValueMinor) = RequireTickSpecification(instrument);

        // With tick size 0.25 and tick value 50, a long of 2 from 18000 to 18010 is 40 ticks, so
        // 40 * 50 * 2 = 4000 minor units; as a short the same prices give -4000.
        var ticks = CountTicks(entryPrice, exitPrice, tickSize);

        return ToMinor(direction == TradeDirection.Long ? ticks : -ticks, tickValueMinor, quantity);
    }

    /// <summary>Net profit or loss: gross minus commission and financing.</summary>
    public static long CalculateNetPnlMinor(long grossPnlMinor, long commissionMinor, long swapMinor) =>
        grossPnlMinor - commissionMinor - swapMinor;

    /// <summary>
    /// The money at risk on the trade: the distance from entry to stop, at the instrument's tick
    /// value. <c>null</c> when there is no stop or the risk comes to zero, because an R-multiple
    /// computed without a true risk figure would be fiction.
    /// </summary>
    public static long? CalculateRiskMinor(
        Instrument instrument,
        double quantity,
        double entryPrice,
        double? stopLossPrice)
    {
        if (stopLossPrice is null)
            return null;

        var (tickSize, tickValueMinor) = RequireTickSpecification(instrument);

        // The absolute value makes a stop on either side of entry count as risk: entry 18000, stop
        // 17990, tick 0.25, value 50 and quantity 2 give 4000.
        var risk = ToMinor(Math.Abs(CountTicks(entryPrice, stopLossPrice.Value, tickSize)), tickValueMinor, quantity);

        // A stop equal to entry, or a product that rounds to zero, gives null, so
        // CalculateRMultiple never divides by zero.
        return risk == 0 ? null : risk;
    }

    /// <summary>Net profit or loss as a multiple of the money risked.</summary>
    public static double? CalculateRMultiple(long netPnlMinor, long? riskMinor) =>
        riskMinor is null or 0 ? null : (double)netPnlMinor / riskMinor.Value;

    /// <summary>
    /// Distance in ticks between two prices, signed in the direction of <c>toPrice</c>.
    /// </summary>
    public static double CountTicks(double fromPrice, double toPrice, double tickSize)
    {
        if (tickSize <= 0)
            throw new ArgumentOutOfRangeException(nameof(tickSize), tickSize, "Tick size must be greater than zero.");

        return (toPrice - fromPrice) / tickSize;
    }

    /// <summary>
    /// Rounding happens only after ticks, value and quantity are multiplied, so fractional ticks
    /// and quantities are not each rounded.
    /// </summary>
    private static long ToMinor(double ticks, long tickValueMinor, double quantity) =>
        (long)Math.Round(ticks * tickValueMinor * quantity, MidpointRounding.AwayFromZero);

    private static (double TickSize, long TickValueMinor) RequireTickSpecification(Instrument instrument)
    {
        ArgumentNullException.ThrowIfNull(instrument);

        // The "is not > 0" test rejects a null, zero, negative or NaN tick size; a zero tick value
        // still passes.
        if (instrument.TickSize is not > 0 || instrument.TickValueMinor is null)
        {
            throw new InvalidOperationException(
                $"Instrument '{instrument.Symbol}' has no tick specification, so its P&L cannot be computed. " +
                "Price difference times quantity is not a substitute.");
        }

        return (instrument.TickSize.Value, instrument.TickValueMinor.Value);
    }
}
