namespace TradingJournal.Core.Analytics;

/// <summary>One day's point in the trades-per-day chart -- the trade count and the net P&amp;L for that
/// trading day.</summary>
public sealed record TradesPerDayPoint(string TradingDay, int TradeCount, long NetPnlMinor)
{
    /// <summary>Chart position: the day's number in the series, from 1.</summary>
    public double X { get; init; }
}
