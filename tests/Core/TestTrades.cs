/*
 * Builds the trades the Core tests feed the engines: closed trades with a net result at a given
 * minute after a fixed start, and open trades without one.
 */
using TradingJournal.Core.Domain;

namespace TradingJournal.Tests.Core;

internal static class TestTrades
{
    public static readonly DateTimeOffset Start = new(2026, 3, 2, 14, 0, 0, TimeSpan.Zero);

    public static Trade Closed(int id, long net, int closedMinute, double quantity = 1, int openedMinute = -1,
        params int[] tagIds) => new()
    {
        Id = id,
        Direction = TradeDirection.Long,
        Status = TradeStatus.Closed,
        OpenedAt = Start.AddMinutes(openedMinute < 0 ? closedMinute - 5 : openedMinute),
        ClosedAt = Start.AddMinutes(closedMinute),
        TradingDay = "2026-03-02",
        Quantity = quantity,
        NetPnlMinor = net,
        TagIds = tagIds,
    };

    public static Trade Open(int id, int openedMinute, double quantity = 1) => new()
    {
        Id = id,
        Direction = TradeDirection.Long,
        Status = TradeStatus.Open,
        OpenedAt = Start.AddMinutes(openedMinute),
        TradingDay = "2026-03-02",
        Quantity = quantity,
    };
}
