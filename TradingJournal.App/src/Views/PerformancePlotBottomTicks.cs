/*
 * Wraps another tick generator for the bottom axis. Regenerate lets the inner generator build its
 * ticks and finds the leftmost major tick that has a label. It measures that label with the given
 * paint and style, then keeps or drops the tick depending on Overhang. MaxTickCount and all other
 * ticks pass through from the inner generator unchanged.
 */
using ScottPlot;

namespace TradingJournal.App.Views;

/// <summary>
/// Decorates the bottom axis's tick generator: when the label of the leftmost labeled
/// major tick — the oldest date in this left-to-right chart — would stick out past the
/// left edge of the axis by more than <see cref="SafeOverhang"/>, that tick is dropped.
/// </summary>
internal sealed class PerformancePlotBottomTicks : ITickGenerator
{
    /// <summary>
    /// How far a label's edge may still fall past the axis's left edge and the tick
    /// still be kept.
    /// </summary>
    public const double SafeOverhang = 4;

    private readonly ITickGenerator _inner;

    public PerformancePlotBottomTicks(ITickGenerator inner)
    {
        _inner = inner;
        // Empty until the first Regenerate call.
        Ticks = [];
    }

    public Tick[] Ticks { get; private set; }

    public int MaxTickCount
    {
        get => _inner.MaxTickCount;
        set => _inner.MaxTickCount = value;
    }

    public void Regenerate(
        CoordinateRange range,
        Edge edge,
        PixelLength size,
        Paint paint,
        LabelStyle labelStyle)
    {
        _inner.Regenerate(range, edge, size, paint, labelStyle);

        Tick[] ticks = _inner.Ticks;

        // With no labeled major tick there is nothing to measure, so the inner ticks pass through
        // unchanged.
        if (Leftmost(ticks) is not { } leftmost)
        {
            Ticks = ticks;
            return;
        }

        float labelWidth = labelStyle.Measure(leftmost.Label, paint).Width;

        double overhang = Overhang(leftmost.Position, range, size.Length, labelWidth);

        // Only major ticks at the leftmost position are removed; minor ticks there stay.
        Ticks = overhang > SafeOverhang
            ? ticks.Where(tick => !tick.IsMajor || tick.Position != leftmost.Position).ToArray()
            : ticks;
    }

    private static Tick? Leftmost(Tick[] ticks)
    {
        Tick? leftmost = null;

        foreach (Tick tick in ticks)
        {
            // Unlabeled major ticks are skipped, since they have no label that could stick out.
            if (!tick.IsMajor || string.IsNullOrEmpty(tick.Label)) continue;

            if (leftmost is null || tick.Position < leftmost.Value.Position)
                leftmost = tick;
        }

        return leftmost;
    }

    /// <summary>
    /// How many pixels a label centered on <paramref name="position"/> sticks out past
    /// the axis's left edge when the data is fit exactly into the axis; 0 or negative
    /// when it doesn't cross the edge.
    /// </summary>
    public static double Overhang(double position, CoordinateRange range, double axisLengthPixels, double labelWidthPixels)
    {
        // A zero or negative span or axis length yields 0, so the tick is kept.
        if (range.Span <= 0 || axisLengthPixels <= 0) return 0;

        double positionPixel = (position - range.Min) / range.Span * axisLengthPixels;

        // Example: range 0..100 on a 500-pixel axis with a tick at 2 puts the tick 10 px from the
        // left edge. A 40-px label's left half reaches 20 px, so the overhang is 10, above
        // SafeOverhang, and the tick is dropped.
        return labelWidthPixels / 2 - positionPixel;
    }
}
