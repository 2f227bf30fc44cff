/*
 * FIFO matching of broker fills into round trips.
 */
using TradingJournal.Core.Domain;
using TradingJournal.Core.Import;

namespace TradingJournal.Tests.Core;

public class FifoMatcherTests
{
    /// <summary>
    /// All fills share one symbol and account so they match against each other, and the minute
    /// gives each a distinct ExternalId.
    /// </summary>
    private static RawExecution Fill(ExecutionSide side, double quantity, double price, int minute, long commission) => new()
    {
        InstrumentSymbol = "MNQ", AccountExternalId = "A1", Side = side, Quantity = quantity, Price = price,
        ExecutedAt = TestTrades.Start.AddMinutes(minute), CommissionMinor = commission, ExternalId = "x" + minute,
    };

    [Fact]
    public void Match_closes_oldest_lots_first_and_flips_the_surplus_into_a_new_position()
    {
        var positions = FifoMatcher.Match(
        [
            Fill(ExecutionSide.Buy, 10, 100, 0, 10),
            Fill(ExecutionSide.Buy, 5, 102, 1, 5),
            Fill(ExecutionSide.Sell, 12, 105, 2, 12),
            Fill(ExecutionSide.Sell, 6, 106, 3, 6),   // closes the last 3 and opens a short of 3
            Fill(ExecutionSide.Buy, 1, 104, 4, 1),
        ]);

        Assert.Equal(2, positions.Count);
        var longTrip = positions[0];
        // Commission 33 = 10 + 5 + 12 + 6: the whole commission of the fill that flips the
        // position goes to the round trip it closes.
        Assert.Equal((TradeDirection.Long, 15d, 33L), (longTrip.Direction, longTrip.Quantity, longTrip.CommissionMinor));
        // Entry averages (10 × 100 + 5 × 102) / 15.
        Assert.Equal(1510d / 15, longTrip.AvgEntryPrice, 9);
        // Exit averages 12 at 105 and 3 at 106: (1260 + 318) / 15 = 105.2.
        Assert.Equal(105.2, longTrip.AvgExitPrice!.Value, 9);
        Assert.Equal(TestTrades.Start.AddMinutes(3), longTrip.ClosedAt);
        // Each closing fill becomes one exit leg with only the quantity it closed.
        Assert.Equal([12d, 3d], longTrip.ExitLegs.Select(l => l.Quantity));

        var shortTrip = positions[1];
        Assert.Equal((TradeDirection.Short, 3d, 106d), (shortTrip.Direction, shortTrip.Quantity, shortTrip.AvgEntryPrice));
        // The buy of 1 covers part of the short of 3, so it stays open and keeps its opened
        // quantity.
        Assert.False(shortTrip.IsClosed);
        Assert.Empty(FifoMatcher.Match([]));
    }
}
