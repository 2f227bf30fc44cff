/*
 * Turns the plot's bars and markers into a vertical range for whatever X window is shown. Each
 * PlotSample carries an X extent and a Y extent. Compute keeps the samples whose X extent touches
 * the window and takes the lowest YLow and highest YHigh among them. It pads that span by a
 * margin, or by a fixed half-span when the span is zero.
 */
namespace TradingJournal.App.Views;

/// <summary>
/// A single bar or marker the performance plot draws: a horizontal extent and its
/// vertical range. A marker is a degenerate sample with zero-length extents.
/// </summary>
public readonly record struct PlotSample(double XLow, double XHigh, double YLow, double YHigh)
{
    public static PlotSample Point(double x, double y) => new(x, x, y, y);

    /// <summary>
    /// A bar grows from the zero baseline to <paramref name="value"/>, whichever side
    /// that falls on: the vertical range always spans zero, so short bars on either
    /// side keep their proportion instead of one side collapsing under a shared margin.
    /// </summary>
    public static PlotSample Bar(double xLow, double xHigh, double value)
        => new(xLow, xHigh, Math.Min(0, value), Math.Max(0, value));

    /// <summary>
    /// Both ends are inclusive, so a sample that only touches the window's edge still counts, and a
    /// point sample counts when xMin ≤ x ≤ xMax.
    /// </summary>
    public bool Intersects(double xMin, double xMax) => XHigh >= xMin && XLow <= xMax;
}

/// <summary>
/// Computes the vertical range the performance plot should fit to the current
/// horizontal view: every bar and marker whose extent intersects [xMin, xMax]
/// contributes its vertical range; the result gets the same margins the X axis uses
/// (ScottPlot's ContinuousAutoscaleHorizontalMargin default), so the data block's
/// outer edges line up on both axes.
/// </summary>
public static class PerformancePlotAutoScale
{
    public const double MarginFraction = 0.075;

    /// <summary>
    /// Half-height of the range used when data exists but sits on one exact Y value,
    /// so the fitted range never collapses to a single point.
    /// </summary>
    public const double FlatDataHalfSpan = 1;

    /// <returns>(YMin, YMax) or null when nothing intersects the view.</returns>
    public static (double YMin, double YMax)? Compute(
        IReadOnlyList<PlotSample> samples,
        double xMin,
        double xMax,
        double marginFraction = MarginFraction)
    {
        ArgumentNullException.ThrowIfNull(samples);

        // Starting inverted means the first included sample overwrites both bounds; if none is
        // included they stay inverted, which the check below turns into null.
        double yMin = double.MaxValue;
        double yMax = double.MinValue;

        foreach (PlotSample sample in samples)
        {
            if (!sample.Intersects(xMin, xMax)) continue;

            yMin = Math.Min(yMin, sample.YLow);
            yMax = Math.Max(yMax, sample.YHigh);
        }

        if (yMin > yMax) return null;

        // Example: visible ranges -50..0 and 0..150 give a span of 200, a margin of 15 and the
        // result (-65, 165). If every visible sample sits at y = 10, the result is (9, 11).
        double baseMargin = yMax > yMin ? (yMax - yMin) * marginFraction : FlatDataHalfSpan;

        return (yMin - baseMargin, yMax + baseMargin);
    }
}
