/*
 * Walks a trade list that must already be in time order and yields each trade the predicate
 * accepts, together with a new list of every trade before it.
 */
using TradingJournal.Core.Domain;

namespace TradingJournal.Data.Repositories;

/// <summary>
/// Pairs each candidate trade in a chronological list with the trades that preceded it.
/// </summary>
internal static class ChronologicalHistory
{
    public static IEnumerable<(Trade Current, IReadOnlyList<Trade> History)> Walk(
        IReadOnlyList<Trade> chronological,
        Func<Trade, bool> isCandidate)
    {
        for (int i = 0; i < chronological.Count; i++)
        {
            Trade trade = chronological[i];
            if (!isCandidate(trade))
                continue;

            // Index i means exactly i predecessors; the first trade gets an empty list.
            IReadOnlyList<Trade> preceding = i == 0
                ? new List<Trade>()
                : chronological.Take(i).ToList();

            yield return (trade, preceding);
        }
    }
}
