/*
 * Converts single export cells into journal values through static methods whose only shared state
 * is a set of compiled regexes. Numbers pass through one normalising step that drops the grouping
 * separator and turns the decimal separator into '.', then parse invariantly; money comes back as
 * whole cents. Timestamps are parsed as wall-clock text and converted to UTC through the named
 * zone. An unreadable cell raises RowParseException carrying a kind and the offending value.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using TradingJournal.Core.Domain;
using TradingJournal.Core.Import;

namespace TradingJournal.Import;

/// <summary>
/// Deterministic scalar parsing shared by every converter.
/// Numeric input trusts the preset's <c>decimalSeparator</c>, not the culture.
/// </summary>
public static class RowParser
{
    /// <summary>
    /// Trims, optionally drops a TradingView exchange prefix, keeps only the text before the first
    /// space, upper-cases, then strips contract suffixes; TradingView "CME_MINI:es1!" becomes
    /// "ES1!" and then "ES".
    /// </summary>
    public static string NormaliseSymbol(string raw, bool stripFuturesExpiry = false,
        bool tradingViewSymbol = false)
    {
        string symbol = raw.Trim();
        if (tradingViewSymbol)
        {
            // TradingView prefixes the exchange ("EXCHANGE:SYMBOL"); drop it before anything else.
            int colon = symbol.LastIndexOf(':');
            if (colon >= 0) symbol = symbol[(colon + 1)..];
        }
        int space = symbol.IndexOf(' ');
        if (space >= 0) symbol = symbol[..space];
        symbol = symbol.ToUpperInvariant();
        if (tradingViewSymbol)
        {
            // TradingView futures appear as continuous contracts ("ES1!") and dated
            // contracts ("NGZ2026"). The base symbol is what the user trades and journals by.
            symbol = ContinuousContractMarker.Replace(symbol, string.Empty);
            symbol = TradingViewDatedContract.Replace(symbol, string.Empty);
        }
        // Expiry stripping removes a month-code letter plus one or two trailing digits, so "ESZ4"
        // and "ESZ24" both become "ES"; it applies with or without the TradingView flag.
        return stripFuturesExpiry ? FuturesExpirySuffix.Replace(symbol, string.Empty) : symbol;
    }

    /// <summary>Parses a date/time with the preset's <c>dateFormat</c> (or a lenient
    /// fallback when none is given) and converts it to UTC via the preset's IANA time zone.
    /// Throws <see cref="RowParseException"/> when the timezone rules out the instant.</summary>
    public static DateTimeOffset ParseDateTime(string raw, string? format, string ianaTimezone)
    {
        raw = raw.Trim();
        // Drops a trailing space-separated run of two to five capital letters other than AM or PM,
        // such as " EST", before parsing; the zone used for conversion comes only from ianaTimezone.
        raw = TrailingTzAbbr.Replace(raw, string.Empty);

        DateTime local;
        if (format is not null)
        {
            if (!DateTime.TryParseExact(raw, format, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out local))
                throw new RowParseException($"Cannot parse date '{raw}' with format '{format}'.",
                    ParseErrorKind.BadDateWithFormat, raw, format);
        }
        else
        {
            string[] manualDateFormats =
            [
                "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss", "MM/dd/yyyy HH:mm:ss",
                "MM/dd/yyyy HH:mm", "yyyy-MM-dd"
            ];
            // The lenient invariant-culture parse runs first; the exact format list is tried only
            // when it fails.
            if (!DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out local) &&
                !DateTime.TryParseExact(raw, manualDateFormats, CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out local))
                throw new RowParseException($"Cannot parse date '{raw}'.", ParseErrorKind.BadDateText, raw);
        }

        if (string.IsNullOrWhiteSpace(ianaTimezone)) return new DateTimeOffset(local, TimeSpan.Zero);
        // An unknown id throws the runtime's TimeZoneNotFoundException, which is not wrapped in
        // RowParseException.
        var tz = TimeZoneInfo.FindSystemTimeZoneById(ianaTimezone);
        try
        {
            // SpecifyKind makes the conversion read the value as wall-clock time in tz whatever
            // Kind parsing produced; a time inside a spring-forward gap throws ArgumentException,
            // mapped below.
            return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), tz);
        }
        catch (ArgumentException)
        {
            throw new RowParseException(
                $"Local time '{raw}' does not exist in time zone '{ianaTimezone}'.",
                ParseErrorKind.NonexistentLocalTime, raw, ianaTimezone);
        }
    }

    /// <summary>
    /// Throws BadNumber when the normalised text still is not a number; the message and Value show
    /// the normalised text, not the raw cell.
    /// </summary>
    public static double ParseDouble(string raw, char decimalSeparator = '.')
    {
        raw = NormaliseNumeric(raw, decimalSeparator);
        if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
            throw new RowParseException($"Cannot parse number '{raw}'.", ParseErrorKind.BadNumber, raw);
        return v;
    }

    /// <summary>Parses a P&amp;L and returns minor units. Accepts a parenthesised negative
    /// ("(123.45)"). Rounds so float noise does not leak.</summary>
    public static long ParsePnlMinor(string raw, char decimalSeparator = '.')
    {
        raw = raw.Trim();
        bool parenthesised = raw.StartsWith('(') && raw.EndsWith(')');
        if (parenthesised) raw = raw[1..^1];
        double value = ParseDouble(raw, decimalSeparator);
        // Example: "(1,234.50)" loses its brackets, parses to 1234.5, scales to 123450 cents and
        // returns -123450.
        long minor = (long)Math.Round(value * 100.0, MidpointRounding.AwayFromZero);
        return parenthesised ? -minor : minor;
    }

    /// <summary>Commission is magnitude; drop any sign before parsing.</summary>
    public static long ParseCommissionMinor(string raw, char decimalSeparator = '.')
    {
        raw = raw.Trim();
        // Only a leading minus is removed, so "-4.20" and "4.20" both return 420.
        if (raw.StartsWith('-')) raw = raw[1..];
        return (long)Math.Round(ParseDouble(raw, decimalSeparator) * 100.0, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Matching ignores surrounding spaces and case, while the error keeps the untouched cell; SL
    /// maps to Short here, whereas ParseSide accepts BOT, SLD and SHRT instead.
    /// </summary>
    public static TradeDirection ParseDirection(string raw) => raw.Trim().ToUpperInvariant() switch
    {
        "LONG" or "BUY" or "B" or "L" => TradeDirection.Long,
        "SELL" or "SHORT" or "SL" or "S" => TradeDirection.Short,
        _ => throw new RowParseException($"Unknown trade direction '{raw}'.", ParseErrorKind.BadDirection, raw)
    };

    public static ExecutionSide ParseSide(string raw) => raw.Trim().ToUpperInvariant() switch
    {
        "BUY" or "BOT" or "LONG" or "B" => ExecutionSide.Buy,
        "SELL" or "SLD" or "SHORT" or "SHRT" or "S" => ExecutionSide.Sell,
        _ => throw new RowParseException($"Unknown execution side '{raw}'.", ParseErrorKind.BadSide, raw)
    };

    /// <summary>Handles both "1,234.56" (skip the other separator) and "1234,56" layouts.</summary>
    private static string NormaliseNumeric(string raw, char decimalSeparator)
    {
        raw = raw.Trim().TrimStart('+');
        // With '.' as separator "+1,234.56" becomes "1234.56"; with ',' "1.234,56" has its dots
        // removed and its comma turned into '.', giving "1234.56".
        char other = decimalSeparator == '.' ? ',' : '.';
        if (decimalSeparator == '.') raw = raw.Replace(other.ToString(), string.Empty);
        else raw = raw.Replace(other.ToString(), string.Empty).Replace(decimalSeparator, '.');
        return raw;
    }

    private static readonly Regex FuturesExpirySuffix = new("[FGHJKMNQUVXZ]\\d{1,2}$", RegexOptions.Compiled);
    private static readonly Regex ContinuousContractMarker = new(@"\d+!$", RegexOptions.Compiled);
    private static readonly Regex TradingViewDatedContract = new("[FGHJKMNQUVXZ]\\d{2,4}$", RegexOptions.Compiled);
    private static readonly Regex TrailingTzAbbr = new(@"\s+(?!(?:AM|PM)$)[A-Z]{2,5}$", RegexOptions.Compiled);
}

/// <summary>Carries a structured kind alongside the message.</summary>
public sealed class RowParseException : Exception
{
    /// <summary>
    /// Extra holds the date format for BadDateWithFormat and the time zone id for
    /// NonexistentLocalTime; the other throws leave it null.
    /// </summary>
    public RowParseException(string message, ParseErrorKind kind, string value, string? extra = null)
        : base(message)
    {
        Kind = kind;
        Value = value;
        Extra = extra;
    }

    public ParseErrorKind Kind { get; }
    public string Value { get; }
    public string? Extra { get; }
}
