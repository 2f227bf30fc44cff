/*
 * Stores a trading account and works out which trading-day rules apply to it:
 * ResolveTradingDayRules overlays the account's optional time zone and session start on
 * caller-supplied defaults.
 */
using TradingJournal.Core.Trading;

namespace TradingJournal.Core.Domain;

public sealed record Account
{
    public int Id { get; init; }

    public string Name { get; init; } = string.Empty;

    /// <summary>Broker name. Free text.</summary>
    public string? Broker { get; init; }

    /// <summary>ISO 4217 currency code.</summary>
    public string Currency { get; init; } = "USD";

    /// <summary>Opening balance in minor currency units (cents).</summary>
    public long StartingBalanceMinor { get; init; }

    public bool IsDefault { get; init; }

    public string? ExternalId { get; init; }

    /// <summary>
    /// Per-account time-zone override for trading-day windows; null falls back to the supplied default rules.
    /// </summary>
    public string? TimeZoneId { get; init; }

    /// <summary>
    /// Per-account trading-day session start; null falls back to the supplied default rules.
    /// </summary>
    public TimeOnly? TradingDayStart { get; init; }

    /// <summary>
    /// Resolves this account's effective <see cref="TradingDayRules"/> against a <paramref name="fallback"/>:
    /// its time zone and session start where set, else the fallback's.
    /// </summary>
    public TradingDayRules ResolveTradingDayRules(TradingDayRules fallback)
    {
        // A null fallback throws at once, since either field may have to be read from it.
        ArgumentNullException.ThrowIfNull(fallback);

        // Each field falls back independently, e.g. an account with only TimeZoneId set keeps that
        // zone but takes the fallback's SessionStart.
        return new TradingDayRules(TimeZoneId ?? fallback.TimeZoneId, TradingDayStart ?? fallback.SessionStart);
    }
}
