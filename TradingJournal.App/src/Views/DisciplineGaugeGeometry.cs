/*
 * Turns a target size and a score into the gauge's geometry as plain numbers and points. Measure
 * fits the largest gauge into the size and derives every radius from one outer radius through
 * fixed fractions, returning a GaugeMetrics value that the drawing code passes back into the other
 * methods. Angles are sweep degrees along the upper half circle, 0 at the left and 180 at the
 * right. PointOnArc is the one conversion from a sweep and a radius to a screen point, and the
 * segment, label and needle helpers all build on it.
 */
using System;
using Avalonia;

namespace TradingJournal.App.Views;

/// <summary>
/// Pure geometry math for the discipline gauge: 5 wedges across a flat
/// <c>180°</c> sweep, 0% at 0° (left), 100% at 180° (right). No Avalonia
/// drawing types (only <see cref="Point"/>/<see cref="Size"/> as plain value
/// geometry) so this is unit-testable.
/// </summary>
public static class DisciplineGaugeGeometry
{
    public const double TotalSweep = 180.0;
    public const int SegmentCount = 5;
    /// <summary>
    /// Each segment spans 36° of raw sweep before the gaps are cut out.
    /// </summary>
    public const double SegmentSweep = TotalSweep / SegmentCount;
    /// <summary>Wedge separation width, in degrees of sweep.</summary>
    public const double SegmentGapDegrees = 1.6;

    /// <summary>
    /// Radii are fractions of the outer radius: the label band spans 0.855–1.0 and the ring
    /// 0.610–0.835, leaving an unpainted strip of 0.02 between them. The needle tip stops at 0.76,
    /// inside the ring.
    /// </summary>
    private const double LabelArcInnerFraction = 0.855;
    private const double RingOuterFraction = 0.835;
    private const double RingInnerFraction = 0.610;
    private const double NeedleLengthFraction = 0.76;
    private const double NeedleTailFraction = 0.09;
    private const double HubRadiusFraction = 0.058;
    /// <summary>
    /// Room below the centre line, as a fraction of the outer radius, for the hub (0.058) and the
    /// needle tail (0.09), both of which reach below the pivot.
    /// </summary>
    private const double BelowCentreFraction = 0.148;

    /// <summary>
    /// Measures the gauge for a bounding rectangle of the given size.
    /// Returns a zero-radius instance (<see cref="GaugeMetrics.IsEmpty"/>)
    /// when the rectangle is too small to draw.
    /// </summary>
    public static GaugeMetrics Measure(Size available)
    {
        // The gauge is 2r wide and 1.148r tall, so whichever axis is tighter limits the radius:
        // 400 × 200 gives min(200, 200 / 1.148) ≈ 174.2.
        double heightFactor = 1.0 + BelowCentreFraction;
        double outerRadius = Math.Min(available.Width / 2.0, available.Height / heightFactor);
        // NaN from a NaN size, and infinity when both dimensions are unbounded, also count as
        // unusable; default gives metrics with every field zero.
        if (outerRadius <= 0 || double.IsNaN(outerRadius) || double.IsInfinity(outerRadius))
        {
            return default;
        }

        double gaugeHeight = outerRadius * heightFactor;
        // Centres the gauge horizontally, and vertically by splitting the spare height; the pivot
        // sits one outer radius below the gauge's top. For 400 × 200 there is no spare height and
        // the centre is (200, ≈174.2).
        var center = new Point(available.Width / 2.0, ((available.Height - gaugeHeight) / 2.0) + outerRadius);

        return new GaugeMetrics(
            Center: center,
            OuterRadius: outerRadius,
            LabelArcInnerRadius: outerRadius * LabelArcInnerFraction,
            RingOuterRadius: outerRadius * RingOuterFraction,
            RingInnerRadius: outerRadius * RingInnerFraction,
            NeedleLength: outerRadius * NeedleLengthFraction,
            NeedleTailLength: outerRadius * NeedleTailFraction,
            HubRadius: outerRadius * HubRadiusFraction);
    }

    /// <summary>
    /// <c>0% → 0°</c> (pointing left), <c>100% → 180°</c> (pointing right),
    /// clamped so out-of-range inputs just read as an empty or a full gauge.
    /// </summary>
    public static double SweepForPercent(double percent) =>
        (Math.Clamp(percent, 0, 100) / 100.0) * TotalSweep;

    /// <summary>
    /// A point on the arc of radius <paramref name="radius"/> around
    /// <paramref name="center"/> at the given sweep angle (<c>0</c> leftmost,
    /// <c>90</c> top, <c>180</c> rightmost). Y is flipped for screen
    /// coordinates, where down is positive.
    /// </summary>
    public static Point PointOnArc(Point center, double radius, double sweepDegrees)
    {
        // Sweep 0 gives (cx − r, cy), 90 gives (cx, cy − r) and 180 gives (cx + r, cy). Angles
        // past 180 or below 0 fall below the centre line; 270 gives (cx, cy + r), which the needle
        // tail and cross-section use.
        double radians = sweepDegrees * Math.PI / 180.0;
        return new Point(
            center.X - (radius * Math.Cos(radians)),
            center.Y - (radius * Math.Sin(radians)));
    }

    /// <summary>
    /// The sweep range (start/end, in sweep-angle degrees) of the segment at
    /// <paramref name="index"/> (<c>0</c> = left-most, lowest band). Every
    /// edge shared with a neighbouring segment is pulled inward by half of
    /// <see cref="SegmentGapDegrees"/>, so every gap has the same width and
    /// the two outer ends of the sweep stay flush.
    /// </summary>
    public static (double StartDegrees, double EndDegrees) SegmentSweepRange(int index)
    {
        // An index outside 0–4 throws instead of producing a wedge beyond the sweep.
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, SegmentCount);

        double halfGap = SegmentGapDegrees / 2.0;
        double rawStart = index * SegmentSweep;
        double rawEnd = rawStart + SegmentSweep;

        // Index 0 gives (0, 35.2), index 1 gives (36.8, 71.2) and index 4 gives (144.8, 180); each
        // gap is 1.6° wide and the sweep's ends stay at 0 and 180.
        double start = index == 0 ? rawStart : rawStart + halfGap;
        double end = index == SegmentCount - 1 ? rawEnd : rawEnd - halfGap;

        return (start, end);
    }

    /// <summary>
    /// The sweep angle dead-center of <paramref name="index"/>'s own raw
    /// (pre-gap) wedge span — the angle a band label is anchored to.
    /// </summary>
    public static double SegmentMidSweep(int index)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, SegmentCount);
        // Ignores the gaps: index 0 gives 18° and index 2 gives 90°. The centres of the gapped end
        // wedges lie 0.4° off this, toward the ends of the sweep, for example 17.6° for index 0.
        return (index + 0.5) * SegmentSweep;
    }

    /// <summary>
    /// Rotation (degrees) for a band label so it runs along the arc at its
    /// own sweep angle: <c>-90</c> at the left end (0°), <c>0</c> at the top
    /// (90°), <c>+90</c> at the right end (180°).
    /// </summary>
    public static double LabelRotationDegrees(double sweepDegrees) => sweepDegrees - 90.0;

    /// <summary>
    /// The needle's four-vertex polygon (screen coords): tip at the needle
    /// length, a small cross-section either side of the pivot, a short tail
    /// on the opposite side. <paramref name="percent"/> is clamped by
    /// <see cref="SweepForPercent"/>.
    /// </summary>
    public static Point[] NeedlePolygon(in GaugeMetrics metrics, double percent)
    {
        // The vertex order (tip, one side, tail, other side) goes around the pivot, so the outline
        // is a kite that does not cross itself, widest at the pivot, 0.62 hub radius to each side.
        double sweep = SweepForPercent(percent);
        double crossSection = metrics.HubRadius * 0.62;

        return
        [
            PointOnArc(metrics.Center, metrics.NeedleLength, sweep),
            PointOnArc(metrics.Center, crossSection, sweep - 90),
            PointOnArc(metrics.Center, metrics.NeedleTailLength, sweep + 180),
            PointOnArc(metrics.Center, crossSection, sweep + 90),
        ];
    }

    /// <summary>
    /// The needle's shading axis: perpendicular to the needle, running
    /// through the hub, as a linear-gradient start/end pair (highlight side,
    /// shadow side), so the shading follows the needle's angle.
    /// </summary>
    public static (Point Highlight, Point Shadow) NeedleShadingAxis(in GaugeMetrics metrics, double percent)
    {
        // The highlight point is on the sweep − 90 side: at 50% (sweep 90) it lies left of the
        // pivot and the shadow point right of it; at 0% they lie below and above it.
        double sweep = SweepForPercent(percent);
        double offset = metrics.HubRadius;

        // One hub radius to either side of the needle, through the pivot.
        return (
            PointOnArc(metrics.Center, offset, sweep - 90),
            PointOnArc(metrics.Center, offset, sweep + 90));
    }

    /// <summary>
    /// default(GaugeMetrics) has every field zero; Measure returns it for an unusable size and
    /// IsEmpty detects it.
    /// </summary>
    public readonly record struct GaugeMetrics(
        Point Center,
        double OuterRadius,
        double LabelArcInnerRadius,
        double RingOuterRadius,
        double RingInnerRadius,
        double NeedleLength,
        double NeedleTailLength,
        double HubRadius)
    {
        public Point Center { get; init; } = Center;
        public double OuterRadius { get; init; } = OuterRadius;
        public double LabelArcInnerRadius { get; init; } = LabelArcInnerRadius;
        public double RingOuterRadius { get; init; } = RingOuterRadius;
        public double RingInnerRadius { get; init; } = RingInnerRadius;
        public double NeedleLength { get; init; } = NeedleLength;
        public double NeedleTailLength { get; init; } = NeedleTailLength;
        public double HubRadius { get; init; } = HubRadius;

        /// <summary>
        /// Radius at which a band label is centered: midway across the outer
        /// scale band, between <see cref="OuterRadius"/> and
        /// <see cref="LabelArcInnerRadius"/>.
        /// </summary>
        public double LabelRadius => (OuterRadius + LabelArcInnerRadius) / 2.0;

        /// <summary>
        /// Checks only OuterRadius, because Measure derives every other radius from it and returns
        /// either all zeros or all positive values.
        /// </summary>
        public bool IsEmpty => OuterRadius <= 0;
    }
}
