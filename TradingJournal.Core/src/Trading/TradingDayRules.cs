/*
 * Pairs a time zone id with a local session start time and supplies a ready-made CME instance.
 */
namespace TradingJournal.Core.Trading;

/// <summary>
/// As a record, two instances with equal values compare equal.
/// </summary>
public sealed record TradingDayRules(string TimeZoneId, TimeOnly SessionStart)
{
    /// <summary>
    /// CME futures: trading day runs 18:00 ET (previous evening) → 17:00 ET (next day).
    /// Day assignment: trades with OpenedAt at or after 18:00 ET belong to the NEXT calendar day's session.
    /// Trades before 18:00 ET belong to the current calendar day's session.
    /// </summary>
    public static TradingDayRules Cme { get; } = new("America/New_York", new TimeOnly(18, 0));
}
