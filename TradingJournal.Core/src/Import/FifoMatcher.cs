/*
 * Walks account fills in the order given, keeping a queue of open lots plus the entry and exit
 * legs of the current position, and hands each finished round trip to BuildPosition. Same-side
 * fills add lots, and opposite-side fills consume the queue from the front. When the queue
 * empties, the position is emitted and any surplus quantity starts the reverse position. No
 * sorting happens here, so callers must pass fills in time order.
 */
using TradingJournal.Core.Domain;

namespace TradingJournal.Core.Import;

/// <summary>
/// Deduces completed positions (round trips) from a chronologically ordered stream of account
/// fills using first-in-first-out lot matching: each new fill either opens a new tranche of
/// position or disposes against the oldest open lots first, and a position is emitted the moment
/// open quantity returns to zero.
/// </summary>
public static class FifoMatcher
{
    /// <summary>
    /// Tolerance for double rounding, so a lot left holding something like 0.1 + 0.2 - 0.3 counts
    /// as empty.
    /// </summary>
    private const double QuantityEpsilon = 1e-9;

    /// <summary>
    /// Matches a chronologically ordered list of fills into completed positions. An open-ended
    /// position (opened but never fully disposed within the provided fills) is emitted with
    /// <see cref="MatchedPosition.ClosedAt"/> = <c>null</c> rather than dropped.
    /// </summary>
    public static IReadOnlyList<MatchedPosition> Match(IReadOnlyList<RawExecution> fills)
    {
        ArgumentNullException.ThrowIfNull(fills);

        var result = new List<MatchedPosition>();
        var openLots = new Queue<OpenLot>();
        var entryLegs = new List<PositionLeg>();
        var exitLegs = new List<PositionLeg>();
        // openSide is null exactly when openLots is empty, which lets the opposite-side branch
        // assume there is a lot to consume.
        ExecutionSide? openSide = null;
        string? symbol = null;
        string? accountExternalId = null;

        foreach (var fill in fills)
        {
            // Set once from the first fill and never reset, so every position from one call
            // carries that symbol and account.
            symbol ??= fill.InstrumentSymbol;
            accountExternalId ??= fill.AccountExternalId;

            if (openSide is null || fill.Side == openSide)
            {
                // Opening new exposure, or adding to same-side exposure: just grow the open queue.
                openSide = fill.Side;
                openLots.Enqueue(new OpenLot(fill.Quantity, fill.Price, fill.ExecutedAt, fill.CommissionMinor, fill.ExternalId));
                entryLegs.Add(new PositionLeg
                {
                    Quantity = fill.Quantity, Price = fill.Price, ExecutedAt = fill.ExecutedAt,
                    CommissionMinor = fill.CommissionMinor, ExternalId = fill.ExternalId, RowNumber = fill.RowNumber,
                });
                continue;
            }

            // Opposite-side fill: disposes against the oldest open lot first (FIFO).
            var remaining = fill.Quantity;
            // Example: with lots of 10 @ 100 and 5 @ 102, a sell of 12 uses up and dequeues the
            // first lot and leaves 3 on the second, so remaining ends at 0. The loop also stops if
            // the queue runs dry with quantity still left over.
            while (remaining > QuantityEpsilon && openLots.Count > 0)
            {
                // Peek returns the OpenLot reference, so decrementing Remaining updates the queued
                // lot in place.
                var lot = openLots.Peek();
                var consumed = Math.Min(lot.Remaining, remaining);
                lot.Remaining -= consumed;
                remaining -= consumed;
                if (lot.Remaining <= QuantityEpsilon)
                {
                    openLots.Dequeue();
                }
            }

            // Only the part matched against open lots goes on the exit leg, while the full fill
            // commission stays on that leg.
            var consumedQuantity = fill.Quantity - remaining;
            exitLegs.Add(new PositionLeg
            {
                Quantity = consumedQuantity, Price = fill.Price, ExecutedAt = fill.ExecutedAt,
                CommissionMinor = fill.CommissionMinor, ExternalId = fill.ExternalId, RowNumber = fill.RowNumber,
            });

            if (openLots.Count == 0)
            {
                // Position fully closed. Any residual quantity beyond the disposed amount starts a
                // new opposite-direction position immediately (a single fill can both close one
                // round trip and open the next, e.g. flipping from long to short in one order).
                result.Add(BuildPosition(symbol, accountExternalId, openSide.Value, entryLegs, exitLegs));
                // These are fresh lists rather than cleared ones, because the emitted position
                // keeps read-only views over the old lists.
                entryLegs = new List<PositionLeg>();
                exitLegs = new List<PositionLeg>();
                openSide = null;

                if (remaining > QuantityEpsilon)
                {
                    openSide = fill.Side;
                    // Commission is 0 here because the whole fill's commission is already on the
                    // exit leg, so it is counted once. Example: holding 15 long, selling 18 @ 106
                    // closes the 15 and opens a short of 3 at 106.
                    openLots.Enqueue(new OpenLot(remaining, fill.Price, fill.ExecutedAt, 0, fill.ExternalId));
                    entryLegs.Add(new PositionLeg
                    {
                        Quantity = remaining, Price = fill.Price, ExecutedAt = fill.ExecutedAt,
                        CommissionMinor = 0, ExternalId = fill.ExternalId, RowNumber = fill.RowNumber,
                    });
                }
            }
        }

        // Any still-open lots at EOF: emit an open-ended position for whatever legs are open.
        if (openLots.Count > 0 && openSide is not null)
        {
            // At least one fill has been read by this point, so symbol and accountExternalId are
            // set. The empty exit list makes AvgExitPrice and ClosedAt null.
            result.Add(BuildPosition(symbol!, accountExternalId!, openSide.Value, entryLegs, new List<PositionLeg>()));
        }

        // Empty input yields an empty list.
        return result;
    }

    private static MatchedPosition BuildPosition(
        string symbol,
        string accountExternalId,
        ExecutionSide side,
        List<PositionLeg> entryLegs,
        List<PositionLeg> exitLegs)
    {
        var direction = side == ExecutionSide.Buy ? TradeDirection.Long : TradeDirection.Short;
        var entryQuantity = entryLegs.Sum(l => l.Quantity);
        var exitQuantity = exitLegs.Sum(l => l.Quantity);
        // These are quantity-weighted means. Entries of 10 @ 100 and 5 @ 102 give 1510 / 15 ≈
        // 100.67, and exits of 12 @ 105 and 3 @ 106 give 1578 / 15 = 105.2. The epsilon guard
        // avoids dividing by zero.
        var avgEntry = entryQuantity > QuantityEpsilon ? entryLegs.Sum(l => l.Quantity * l.Price) / entryQuantity : 0;
        double? avgExit = exitQuantity > QuantityEpsilon
            ? exitLegs.Sum(l => l.Quantity * l.Price) / exitQuantity
            : null;
        var commission = entryLegs.Sum(l => l.CommissionMinor) + exitLegs.Sum(l => l.CommissionMinor);
        // Closed only when exits exist and their quantity matches the entries within the
        // tolerance; otherwise ClosedAt stays null.
        var isClosed = exitLegs.Count > 0 && Math.Abs(entryQuantity - exitQuantity) <= QuantityEpsilon;

        return new MatchedPosition
        {
            InstrumentSymbol = symbol,
            AccountExternalId = accountExternalId,
            Direction = direction,
            EntryLegs = entryLegs.AsReadOnly(),
            ExitLegs = exitLegs.AsReadOnly(),
            AvgEntryPrice = avgEntry,
            AvgExitPrice = avgExit,
            Quantity = entryQuantity,
            CommissionMinor = commission,
            OpenedAt = entryLegs[0].ExecutedAt,
            ClosedAt = isClosed ? exitLegs[^1].ExecutedAt : null,
        };
    }

    /// <summary>
    /// A class rather than a struct, so updates to Remaining made through Peek persist in the
    /// queue. Only Remaining changes after construction.
    /// </summary>
    private sealed class OpenLot
    {
        public OpenLot(double remaining, double price, DateTimeOffset executedAt, long commissionMinor, string externalId)
        {
            Remaining = remaining;
            Price = price;
            ExecutedAt = executedAt;
            CommissionMinor = commissionMinor;
            ExternalId = externalId;
        }

        public double Remaining { get; set; }
        public double Price { get; }
        public DateTimeOffset ExecutedAt { get; }
        public long CommissionMinor { get; }
        public string ExternalId { get; }
    }
}
