/*
 * Spreads net results into equal-width ranges between the smallest and largest observed value and
 * counts each range; every trade with a net result counts, whatever its status.
 */
using TradingJournal.Core.Domain;

namespace TradingJournal.Core.Analytics;

/// <summary>One P&L histogram bucket.</summary>
public sealed record PnlHistogramBucket(long RangeMinMinor, long RangeMaxMinor, int Count);

/// <summary>Counts trades into equal-width buckets across the observed net P&L range.</summary>
public static class PnlHistogram
{
    public static IReadOnlyList<PnlHistogramBucket> Build(IEnumerable<Trade> trades, int bucketCount = 10)
    {
        ArgumentNullException.ThrowIfNull(trades);
        if (bucketCount <= 0) throw new ArgumentOutOfRangeException(nameof(bucketCount), bucketCount, "Must be positive.");

        var values = trades.Where(trade => trade.NetPnlMinor is not null)
                           .Select(trade => trade.NetPnlMinor!.Value)
                           .ToList();
        // No values gives an empty list rather than empty buckets.
        if (values.Count == 0) return [];

        var min = values.Min();
        var max = values.Max();
        // Equal values would make the width zero, so one bucket holds them all.
        if (min == max) return [new PnlHistogramBucket(min, max, values.Count)];

        var counts = new int[bucketCount];
        var width = (double)(max - min) / bucketCount;
        foreach (var value in values)
        {
            // Example: min -100, max 100 and ten buckets give width 20, so -35 lands in index 3; a
            // value on a boundary goes to the higher bucket.
            var index = (int)((value - min) / width);
            // Only the maximum computes to bucketCount, so it is folded into the last bucket.
            if (index >= bucketCount) index = bucketCount - 1;
            counts[index]++;
        }

        var buckets = new List<PnlHistogramBucket>(bucketCount);
        for (var i = 0; i < bucketCount; i++)
        {
            // Bounds are rounded to whole minor units, each bucket's max equals the next one's
            // min, and the last max is pinned to the true maximum.
            var rangeMin = min + (long)Math.Round(width * i, MidpointRounding.AwayFromZero);
            var rangeMax = i == bucketCount - 1
                ? max
                : min + (long)Math.Round(width * (i + 1), MidpointRounding.AwayFromZero);
            buckets.Add(new PnlHistogramBucket(rangeMin, rangeMax, counts[i]));
        }

        return buckets;
    }
}
