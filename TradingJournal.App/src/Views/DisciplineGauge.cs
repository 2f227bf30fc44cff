/*
 * Draws the discipline gauge from a nullable score and four optional brushes. Render asks
 * DisciplineGaugeGeometry.Measure for a centre and radii that fit the current bounds, then paints
 * back to front: the outer scale band, its band names, the five ring wedges, and last the needle
 * with its shadow and hub. All angle and position math comes from the geometry class; the code
 * here turns those points into StreamGeometry paths, gradients and text. BandColors and BandLevels
 * share the segment index used by the geometry's wedges, so both must stay in left-to-right order
 * and be SegmentCount entries long.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using Avalonia.Styling;
using TradingJournal.App.ViewModels;
using TradingJournal.Core.Discipline;

namespace TradingJournal.App.Views;

/// <summary>
/// Discipline Score donut gauge. Five 36° wedges, red (lowest band) on the
/// left to green on the right, a needle pivoting at the gauge centre and
/// pointing 0–180° for 0–100%, and band labels on the outer scale band.
/// Geometry lives in <see cref="DisciplineGaugeGeometry"/> (a pure static
/// class, no drawing types) so the sweep-angle math is unit-testable; this
/// class is only drawing. Colours for the scale band, labels and needle come
/// from the styled brush properties.
/// </summary>
public sealed class DisciplineGauge : Control
{
    // Per-band colours, ordered to match DisciplineGaugeGeometry segments
    // (index 0 = left-most = lowest band).
    private static readonly Color[] BandColors =
    [
        Color.FromRgb(0xD5, 0x35, 0x2A), // Critical
        Color.FromRgb(0xE8, 0x8B, 0x2C), // Low
        Color.FromRgb(0xEE, 0xC4, 0x2E), // Moderate
        Color.FromRgb(0x8D, 0xC6, 0x3F), // Good
        Color.FromRgb(0x27, 0xA1, 0x40), // Excellent
    ];

    // Which band each segment belongs to, in the same left-to-right order as
    // BandColors: the lowest band sits at the left end of the sweep (score 0)
    // and the highest band at the right (score 100).
    private static readonly DisciplineLevel[] BandLevels =
    [
        DisciplineLevel.Critical,
        DisciplineLevel.Low,
        DisciplineLevel.Moderate,
        DisciplineLevel.Good,
        DisciplineLevel.Excellent,
    ];

    // Lighten/darken applied to each base colour for the ring's radial
    // highlight-to-deep gradient.
    private const double BandLighten = 0.22;
    /// <summary>
    /// Lighten and Darken below apply these two amounts; with them a channel of 100 becomes 134 at
    /// the ring's inner edge and 74 at its outer rim.
    /// </summary>
    private const double BandDarken = 0.26;

    // Shadow opacity under the needle, lighter in light mode and stronger
    // on dark backgrounds.
    private static double NeedleShadowOpacity =>
        Application.Current?.ActualThemeVariant == ThemeVariant.Light ? 0.22 : 0.34;

    /// <summary>
    /// Stays null until a score exists; Render then drains the wedges to grey and skips the needle.
    /// Values outside 0–100 are stored unchanged and clamped only when the geometry turns them into
    /// a sweep angle, so 130 draws the same needle as 100.
    /// </summary>
    public static readonly StyledProperty<double?> PercentProperty =
        AvaloniaProperty.Register<DisciplineGauge, double?>(nameof(Percent));

    public static readonly StyledProperty<IBrush?> ScaleBandBrushProperty =
        AvaloniaProperty.Register<DisciplineGauge, IBrush?>(nameof(ScaleBandBrush));

    /// <summary>
    /// Colour of the five band names; DrawLabels draws no text when it is null.
    /// </summary>
    public static readonly StyledProperty<IBrush?> ScaleLabelBrushProperty =
        AvaloniaProperty.Register<DisciplineGauge, IBrush?>(nameof(ScaleLabelBrush));

    /// <summary>
    /// The needle gradient reads this brush as a single solid colour, so a brush that is not a
    /// solid colour brush contributes black there (see AsColor), while the hub still paints with
    /// the brush itself.
    /// </summary>
    public static readonly StyledProperty<IBrush?> NeedleBrushProperty =
        AvaloniaProperty.Register<DisciplineGauge, IBrush?>(nameof(NeedleBrush));

    public static readonly StyledProperty<IBrush?> NeedleHighlightBrushProperty =
        AvaloniaProperty.Register<DisciplineGauge, IBrush?>(nameof(NeedleHighlightBrush));

    /// <summary>Current score in [0, 100]; the control clamps on read. <c>null</c> = Awaiting: band ring drained to greyscale, needle hidden.</summary>
    public double? Percent
    {
        get => GetValue(PercentProperty);
        set => SetValue(PercentProperty, value);
    }

    /// <summary>Fill of the outer scale band that carries the band labels;
    /// nothing is drawn there when <c>null</c>.</summary>
    public IBrush? ScaleBandBrush
    {
        get => GetValue(ScaleBandBrushProperty);
        set => SetValue(ScaleBandBrushProperty, value);
    }

    public IBrush? ScaleLabelBrush
    {
        get => GetValue(ScaleLabelBrushProperty);
        set => SetValue(ScaleLabelBrushProperty, value);
    }

    /// <summary>Needle/hub <i>base</i> colour; falls back to black. The
    /// highlight across the needle and on the hub comes from
    /// <see cref="NeedleHighlightBrush"/>, or this brush when that is unset.</summary>
    public IBrush? NeedleBrush
    {
        get => GetValue(NeedleBrushProperty);
        set => SetValue(NeedleBrushProperty, value);
    }

    public IBrush? NeedleHighlightBrush
    {
        get => GetValue(NeedleHighlightBrushProperty);
        set => SetValue(NeedleHighlightBrushProperty, value);
    }

    static DisciplineGauge()
    {
        // A change to any of these five properties invalidates the visual so that Render runs
        // again; the control's size does not depend on them.
        AffectsRender<DisciplineGauge>(
            PercentProperty,
            ScaleBandBrushProperty,
            ScaleLabelBrushProperty,
            NeedleBrushProperty,
            NeedleHighlightBrushProperty);
    }

    public DisciplineGauge()
    {
        // AffectsRender doesn't cover property changes that only matter at the theme
        // level: the needle shadow opacity depends on the theme variant, not on a
        // styled property, so an in-app light/dark switch needs an explicit redraw.
        ActualThemeVariantChanged += (_, __) => InvalidateVisual();
    }

    /// <summary>
    /// When one axis is unbounded, the other axis sets the size at the 2 : 1.148 width-to-height
    /// shape that DisciplineGaugeGeometry.Measure draws.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        // Width : height of the gauge, matching DisciplineGaugeGeometry.Measure.
        const double aspectRatio = 2.0 / 1.148;

        var width = availableSize.Width;
        var height = availableSize.Height;

        // 206.64 is 180 × 1.148: the outer radius plus the 0.148 allowance below the centre.
        if (double.IsInfinity(width) && double.IsInfinity(height))
        {
            // Unconstrained on both axes: a gauge with a 180px radius.
            return new Size(360, 206.64);
        }
        if (double.IsInfinity(width))
        {
            // Only the height is bounded: a height of 100 asks for a width of about 174.2.
            return new Size(height * aspectRatio, height);
        }

        if (double.IsInfinity(height))
        {
            // Only the width is bounded: a width of 400 asks for a height of about 229.6.
            return new Size(width, width / aspectRatio);
        }

        // Both axes are bounded, so the whole slot is taken; Measure later fits the largest gauge
        // inside it and centres it, leaving the spare space empty.
        return availableSize;
    }

    public override void Render(DrawingContext context)
    {
        DisciplineGaugeGeometry.GaugeMetrics metrics = DisciplineGaugeGeometry.Measure(Bounds.Size);
        // A zero, negative or non-finite size yields empty metrics, and then nothing at all is
        // drawn.
        if (metrics.IsEmpty)
        {
            return;
        }

        double? percent = Percent;
        bool awaiting = percent is null;

        // The label band (0.855–1.0 of the outer radius) and the ring (0.61–0.835) do not overlap,
        // so only the needle, drawn last, covers anything painted earlier.
        DrawScaleBand(context, metrics);
        DrawLabels(context, metrics);

        for (int index = 0; index < DisciplineGaugeGeometry.SegmentCount; index++) 
        {
            DrawBand(context, metrics, index, awaiting);
        }

        // The raw value goes to the geometry, which clamps it; a null score leaves the gauge with
        // no needle and no hub.
        if (percent is { } value)
        {
            DrawNeedle(context, metrics, value);
        }
    }

    /// <summary>
    /// Underlay for the labels: one wedge per segment between the outer radius and the label arc's
    /// inner radius, using the same gapped sweep ranges as the ring, so the gaps line up radially.
    /// </summary>
    private void DrawScaleBand(DrawingContext context, DisciplineGaugeGeometry.GaugeMetrics metrics)
    {
        IBrush? brush = ScaleBandBrush;
        if (brush is null)
        {
            return;
        }

        for (int index = 0; index < DisciplineGaugeGeometry.SegmentCount; index++)
        {
            (double start, double end) = DisciplineGaugeGeometry.SegmentSweepRange(index);
            StreamGeometry geometry = BuildWedge(
                metrics.Center,
                metrics.OuterRadius,
                metrics.LabelArcInnerRadius,
                start,
                end);
            context.DrawGeometry(brush, null, geometry);
        }
    }

    private void DrawLabels(DrawingContext context, DisciplineGaugeGeometry.GaugeMetrics metrics)
    {
        IBrush? brush = ScaleLabelBrush;
        if (brush is null)
        {
            return;
        }

        // The font family is read from the TextElement attached property on this control; style,
        // weight and stretch are fixed.
        Typeface typeface = new(
            TextElement.GetFontFamily(this),
            FontStyle.Normal,
            FontWeight.Normal,
            FontStretch.Normal);

        // ~8.8% of the gauge's radius, floored/capped so small and large window
        // sizes both stay legible.
        double fontSize = Math.Clamp(metrics.OuterRadius * 0.088, 8, 13);

        // With an outer radius of 100 the font size is 8.8; from a radius of about 148 upward it
        // stays at the cap of 13, and below about 91 it stays at 8.
        for (int index = 0; index < DisciplineGaugeGeometry.SegmentCount; index++)
        {
            FormattedText text = new(
                DisciplineFormat.LevelName(BandLevels[index]),
                System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                typeface,
                fontSize,
                brush);

            // Each label sits at the centre of its raw 36° span (18°, 54°, 90°, 126°, 162°), on
            // the radius midway across the scale band.
            double sweep = DisciplineGaugeGeometry.SegmentMidSweep(index);
            Point position = DisciplineGaugeGeometry.PointOnArc(
                metrics.Center,
                metrics.LabelRadius,
                sweep);
            // Rotation is the sweep minus 90°, so the left-most label at 18° turns by -72° and the
            // middle label at 90° stays upright.
            double rotationRadians = DisciplineGaugeGeometry.LabelRotationDegrees(sweep) * Math.PI / 180.0;

            // The rotation acts about the origin before the translation moves that origin to the
            // arc point, so each label turns about its own centre. Disposal at the end of each
            // pass pops the transform, so rotations don't accumulate from one label to the next.
            using var transform = context.PushTransform(
                Matrix.CreateRotation(rotationRadians)
                * Matrix.CreateTranslation(position.X, position.Y));
            // Offsetting by half the text's width and height centres the text on the transformed
            // origin, which is the arc point.
            context.DrawText(text, new Point(-text.Width / 2, -text.Height / 2));
        }
    }

    /// <summary>
    /// Draws one ring wedge. drained swaps the band colour for its grey luminance while no score
    /// exists, but keeps the same gradient shape.
    /// </summary>
    private static void DrawBand(
        DrawingContext context,
        DisciplineGaugeGeometry.GaugeMetrics metrics,
        int index,
        bool drained)
    {
        (double start, double end) = DisciplineGaugeGeometry.SegmentSweepRange(index);
        StreamGeometry wedge = BuildWedge(
            metrics.Center,
            metrics.RingOuterRadius,
            metrics.RingInnerRadius,
            start,
            end);

        Color baseColor = drained ? Drain(BandColors[index]) : BandColors[index];

        // Radial gradient centred on the pivot: lightened at the ring's inner
        // edge, the base colour 42% of the way across the ring, darkened at
        // the outer rim. Radii are relative to the wedge's own bounds.
        Rect wedgeBounds = wedge.Bounds;
        // Gradient offsets are fractions of the ring's outer radius: the inner edge falls at 0.610
        // / 0.835 ≈ 0.73 and the middle stop at about 0.73 + 0.27 × 0.42 ≈ 0.84, so the whole
        // colour ramp spans only the ring's thickness.
        double innerStop = metrics.RingInnerRadius / metrics.RingOuterRadius;
        double middleStop = innerStop + ((1 - innerStop) * 0.42);

        // The brush works in coordinates relative to the wedge's bounds, so the pivot is mapped
        // into that space (it can fall outside 0–1) and the radii are divided by the bounds' width
        // and height; in absolute terms both radii then equal RingOuterRadius, which keeps the
        // gradient circular for every wedge shape.
        RadialGradientBrush gradient = new()
        {
            Center = Relative(wedgeBounds, metrics.Center),
            GradientOrigin = Relative(wedgeBounds, metrics.Center),
            RadiusX = new RelativeScalar(metrics.RingOuterRadius / wedgeBounds.Width, RelativeUnit.Relative),
            RadiusY = new RelativeScalar(metrics.RingOuterRadius / wedgeBounds.Height, RelativeUnit.Relative),
        };
        gradient.GradientStops.Add(new GradientStop(Lighten(baseColor, BandLighten), innerStop));
        gradient.GradientStops.Add(new GradientStop(baseColor, middleStop));
        gradient.GradientStops.Add(new GradientStop(Darken(baseColor, BandDarken), 1.0));

        context.DrawGeometry(gradient, null, wedge);
    }

    /// <summary>
    /// Draws in layers: an offset shadow of needle and hub, then the shaded needle, then the base
    /// hub with its highlight dimple on top.
    /// </summary>
    private void DrawNeedle(
        DrawingContext context,
        DisciplineGaugeGeometry.GaugeMetrics metrics,
        double percent)
    {
        StreamGeometry needle = BuildPolygon(DisciplineGaugeGeometry.NeedlePolygon(in metrics, percent));
        // The shadow offset scales with the gauge: at an outer radius of 180 it is 2.52 to the
        // right and about 3.53 down.
        double offset = metrics.OuterRadius * 0.014;

        // The translation covers only the shadow; leaving the using block restores the
        // untranslated drawing for the needle itself.
        using (context.PushTransform(Matrix.CreateTranslation(offset, offset * 1.4)))
        {
            // The opacity follows the application's theme variant: 0.22 in Light and 0.34
            // otherwise, including when there is no current application.
            SolidColorBrush shadow = new(Colors.Black, NeedleShadowOpacity);
            context.DrawGeometry(shadow, null, needle);
            context.DrawEllipse(shadow, null, metrics.Center, metrics.HubRadius, metrics.HubRadius);
        }

        IBrush needleBrush = NeedleBrush ?? Brushes.Black;
        // With no highlight brush both colours are equal, so the needle and hub look flat.
        IBrush highlightBrush = NeedleHighlightBrush ?? needleBrush;

        // Shading axis: the direction perpendicular to the needle, through
        // the hub, gets a base/highlight/base band list.
        (Point highlightEnd, Point shadowEnd) = DisciplineGaugeGeometry.NeedleShadingAxis(in metrics, percent);
        // The axis endpoints are mapped into the needle's bounds because the brush takes relative
        // coordinates.
        Rect needleBounds = needle.Bounds;
        LinearGradientBrush shading = new()
        {
            StartPoint = Relative(needleBounds, highlightEnd),
            EndPoint = Relative(needleBounds, shadowEnd),
        };
        // Stops run base, highlight at 0.45, base across the needle's width, giving a lit ridge
        // slightly toward the highlight side of the centre line.
        shading.GradientStops.Add(new GradientStop(AsColor(needleBrush), offset: 0.0));
        shading.GradientStops.Add(new GradientStop(AsColor(highlightBrush), 0.45));
        shading.GradientStops.Add(new GradientStop(AsColor(needleBrush), offset: 1.0));

        context.DrawGeometry(shading, null, needle);
        // The hub is drawn after the needle so that it covers the pivot, where the two
        // cross-section vertices meet.
        context.DrawEllipse(needleBrush, null, metrics.Center, metrics.HubRadius, metrics.HubRadius);
        // Dimpled hub: one small, highlight-colour sphere offset toward the
        // top-left, on top of the base-colour hub.
        context.DrawEllipse(
            highlightBrush,
            null,
            new Point(metrics.Center.X - metrics.HubRadius * 0.22, metrics.Center.Y - metrics.HubRadius * 0.22),
            metrics.HubRadius * 0.42,
            metrics.HubRadius * 0.42);
    }

    /// <summary>
    /// Builds a ring-shaped wedge between two radii, from fromSweep to toSweep. isLargeArc false
    /// holds because every wedge passed in spans at most 36°, well under 180°; the figure is closed
    /// and filled.
    /// </summary>
    private static StreamGeometry BuildWedge(
        Point center,
        double outerRadius,
        double innerRadius,
        double fromSweep,
        double toSweep)
    {
        var geometry = new StreamGeometry();
        using (StreamGeometryContext context = geometry.Open())
        {
            Point outerStart = DisciplineGaugeGeometry.PointOnArc(center, outerRadius, fromSweep);
            Point outerEnd = DisciplineGaugeGeometry.PointOnArc(center, outerRadius, toSweep);
            Point innerEnd = DisciplineGaugeGeometry.PointOnArc(center, innerRadius, toSweep);
            Point innerStart = DisciplineGaugeGeometry.PointOnArc(center, innerRadius, fromSweep);

            context.BeginFigure(outerStart, isFilled: true);
            // Increasing sweep runs left → top → right, i.e. clockwise on
            // screen: the outer arc goes clockwise and the inner return arc
            // counter-clockwise.
            context.ArcTo(
                outerEnd,
                new Size(outerRadius, outerRadius),
                rotationAngle: 0,
                isLargeArc: false,
                SweepDirection.Clockwise);
            // Radial edge at the end angle, down to the inner radius; closing the figure adds the
            // matching edge at the start angle.
            context.LineTo(innerEnd);
            context.ArcTo(
                innerStart,
                new Size(innerRadius, innerRadius),
                rotationAngle: 0,
                isLargeArc: false,
                SweepDirection.CounterClockwise);
            context.EndFigure(true);
        }

        return geometry;
    }

    /// <summary>
    /// A closed polygon through the points in order, joined by straight edges; it needs at least
    /// one point, and EndFigure(true) adds the edge back to the first.
    /// </summary>
    private static StreamGeometry BuildPolygon(IReadOnlyList<Point> points)
    {
        var geometry = new StreamGeometry();
        using (StreamGeometryContext context = geometry.Open())
        {
            context.BeginFigure(points[0], isFilled: true);
            for (int index = 1; index < points.Count; index++)
            {
                context.LineTo(points[index]);
            }

            context.EndFigure(true);
        }

        return geometry;
    }

    /// <summary>
    /// Maps an absolute point into the fractional coordinates of bounds: bounds (10, 20, 100, 50)
    /// and point (60, 45) give (0.5, 0.5). An axis of zero size yields 0 instead of a division by
    /// zero.
    /// </summary>
    private static RelativePoint Relative(Rect bounds, Point point) =>
        new(
            bounds.Width > 0 ? (point.X - bounds.X) / bounds.Width : 0,
            bounds.Height > 0 ? (point.Y - bounds.Y) / bounds.Height : 0,
            RelativeUnit.Relative);

    /// <summary>
    /// Only a solid brush carries a single colour; any other kind of brush, or null, becomes black.
    /// </summary>
    private static Color AsColor(IBrush? brush) =>
        brush is ISolidColorBrush solid ? solid.Color : Colors.Black;

    /// <summary>
    /// Moves each channel the given fraction of the way toward 255, truncating: 100 at 0.22 becomes
    /// 134. Alpha is kept.
    /// </summary>
    private static Color Lighten(Color color, double amount) =>
        Color.FromArgb(
            color.A,
            (byte)(color.R + ((255 - color.R) * amount)),
            (byte)(color.G + ((255 - color.G) * amount)),
            (byte)(color.B + ((255 - color.B) * amount)));

    /// <summary>
    /// Scales each channel down by the given fraction, truncating: 100 at 0.26 becomes 74. Alpha is
    /// kept.
    /// </summary>
    private static Color Darken(Color color, double amount) =>
        Color.FromArgb(
            color.A,
            (byte)(color.R * (1 - amount)),
            (byte)(color.G * (1 - amount)),
            (byte)(color.B * (1 - amount)));

    /// <summary>
    /// Greyscale by the Rec. 601 luma weights, which add up to 1, so the sum already lies within
    /// 0–255 and the clamp only keeps the byte cast in range; (200, 100, 50) becomes 124 on all
    /// three channels.
    /// </summary>
    private static Color Drain(Color color)
    {
        byte luminance = (byte)Math.Clamp(
            (0.299 * color.R) + (0.587 * color.G) + (0.114 * color.B),
            0,
            255);
        return Color.FromArgb(color.A, luminance, luminance, luminance);
    }
}
