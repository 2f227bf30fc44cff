/*
 * Decides whether a double price is a whole number of ticks by measuring how far price/tick lies
 * from the nearest integer. The tolerance is relative for large tick counts and absolute near
 * zero. It also derives display precision from the tick size's decimal digits. Both methods pass,
 * or fall back, when the tick size is missing or not positive.
 */
using System.Globalization;

namespace TradingJournal.Core.Trading;

/// <summary>
/// Checks whether a price sits on an instrument's price grid.
/// </summary>
/// <remarks>
/// A tick is the smallest price step an instrument trades in: 0.25 index points, 0.10 gold,
/// 0.01 most FX majors (5-digit brokers quote in tenths). Prices are stored as doubles, and
/// 0.1 has no binary representation, so "divisible by the tick" cannot be asked literally --
/// it has to be asked within a tolerance, and the same tolerance has to be used every time the
/// question is asked, from every place that writes a price.
/// </remarks>
public static class TickGrid
{
    // Relative error allowed, in ticks, before a price is declared off-grid. It is far below any
    // real price step and far above the accumulated error of dividing a double, so a price that
    // is genuinely on grid is never rejected and one a tick off is always caught.
    private const double Tolerance = 1e-9;

    // Absolute error allowed, in ticks, for prices close to zero.
    private const double AbsoluteFloor = 1e-6;

    /// <summary>
    /// Whether the price is a whole number of ticks above zero.
    /// Unknown instruments pass: the check is only meaningful when a tick size is recorded,
    /// and rejecting everything an undefined instrument produces would be worse.
    /// </summary>
    public static bool IsAligned(double price, double? tickSize)
    {
        if (tickSize is not > 0)
            return true;

        // With tick 0.25, 18000.25 is 72001 ticks and passes, while 18000.30 is 72001.2, a drift
        // of 0.2 against an allowed 72001 * 1e-9, about 7.2e-5, so it is off-grid.
        var ticks = price / tickSize.Value;
        // NaN or infinite prices are not judged and pass.
        if (double.IsNaN(ticks) || double.IsInfinity(ticks))
            return true;

        // The distance is to the nearest whole number, so negative prices are judged the same way
        // as positive ones.
        var drift = Math.Abs(ticks - Math.Round(ticks));

        // The floor keeps the comparison defined at price zero and relative otherwise.
        var allowed = Math.Max(AbsoluteFloor, Math.Abs(ticks) * Tolerance);

        return drift <= allowed;
    }

    /// <summary>
    /// The number of decimal places a price on this instrument can legitimately have.
    /// Falls back to a generous four places for instruments with no tick size, so formatting
    /// shows what the broker sent rather than rounding it away.
    /// </summary>
    public static int DecimalPlaces(double? tickSize)
    {
        if (tickSize is not > 0)
            return 4;

        // "0.############" returns up to twelve places of the double, which is how tick sizes
        // such as 0.0001 are reached without long folklore tables of "digits per symbol". A tick
        // size that still needs more than twelve places is not a real tick size.
        var formatted = tickSize.Value.ToString("0.############", CultureInfo.InvariantCulture);
        var separator = formatted.IndexOf('.');

        // 0.25 formats as "0.25" and gives 2, 0.0001 gives 4, and a whole tick such as 5 has no
        // point and gives 0.
        return separator < 0 ? 0 : formatted.Length - separator - 1;
    }
}
