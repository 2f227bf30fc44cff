/*
 * Converts between decimal money amounts, strings and long counts of hundredths, and every path
 * into minor units goes through FromDecimal's away-from-zero rounding.
 */
using System.Globalization;

namespace TradingJournal.Core.Trading;

/// <summary>
/// Conversion between monetary amounts in their minor unit (cents) and money strings.
/// </summary>
public static class MinorUnits
{
    private const int UnitsPerMajor = 100;

    /// <summary>Converts a decimal amount into minor units, rounding midpoints away from zero.</summary>
    public static long FromDecimal(decimal amount) =>
        (long)Math.Round(amount * UnitsPerMajor, MidpointRounding.AwayFromZero);

    /// <summary>Converts minor units into the decimal amount.</summary>
    public static decimal ToDecimal(long minor) => (decimal)minor / UnitsPerMajor;

    /// <summary>
    /// Parses a money string such as <c>1500.25</c>, <c>1500,25</c> or <c>-1500.25</c> into
    /// minor units, accepting both <c>.</c> and <c>,</c> as the decimal separator.
    /// </summary>
    public static bool TryParse(string? text, out long minor)
    {
        minor = 0;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        // Every comma becomes a decimal point, so "1500,25" parses as 150025, but a grouped
        // "1,500.25" becomes "1.500.25" and is rejected.
        var normalised = text.Trim().Replace(',', '.');
        if (!decimal.TryParse(normalised, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount))
            return false;

        // Extra digits round away from zero, so 1.005 gives 101 and -1.005 gives -101; an amount
        // beyond the long range throws OverflowException from the cast.
        minor = FromDecimal(amount);
        return true;
    }

    /// <summary>Formats minor units as a fixed two-decimal string.</summary>
    public static string Format(long minor) =>
        ToDecimal(minor).ToString("0.00", CultureInfo.InvariantCulture);
}
