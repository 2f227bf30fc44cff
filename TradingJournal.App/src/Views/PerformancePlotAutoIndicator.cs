/*
 * Places and draws the autoscale on/off badge. PerformancePlotAutoIndicator holds the geometry:
 * Rect finds a square in the strip to the left of and below the plot, LetterStrokes turns that
 * square into three line segments, and Contains hit-tests a pixel against it. The renderer sits
 * among the plot's render actions and calls Rect on every frame. It draws nothing when Rect
 * returns null. It reads its enabled delegate at that moment to pick the color, so it keeps no
 * state of its own.
 */
using ScottPlot;
using ScottPlot.Rendering;
using SkiaSharp;

namespace TradingJournal.App.Views;

public static class PerformancePlotAutoIndicator
{
    public const float Size = 14;
    public const float Inset = 4;

    // The indicator lives in the strip outside the plot's bottom-left corner. The
    // minimums guard the case where the strip itself is squeezed away (small bitmaps).
    public const float MinimumStripWidth = 22;
    /// <summary>
    /// MinimumStripHeight equals Inset plus Size (4 + 14 = 18), so the check below admits only
    /// strips tall enough to hold the whole square under the plot.
    /// </summary>
    public const float MinimumStripHeight = 18;

    public const float LetterPadding = 3;
    public const float LetterStrokeWidth = 2;

    public static readonly Color EnabledColor = Color.FromHex("#2E9E5B");
    public static readonly Color DisabledColor = Color.FromHex("#7A7A7A");

    /// <summary>
    /// The square outline snug against the plot's bottom-left corner, inside the gap
    /// between the plot and the left of the figure; null when that strip is too small.
    /// </summary>
    public static PixelRect? Rect(PixelRect figureRect, PixelRect dataRect)
    {
        float stripWidth = dataRect.Left - figureRect.Left;
        float stripHeight = figureRect.Bottom - dataRect.Bottom;
        if (stripWidth < MinimumStripWidth || stripHeight < MinimumStripHeight)
            return null;

        // Centered in the strip so the gap to the plot edge matches the gap on the left.
        // Snapped to whole pixels: the outline is a crisp square and the letter's strokes
        // keep exact 45-degree angles and equal lengths.
        float left = MathF.Round((figureRect.Left + dataRect.Left) / 2 - Size / 2);
        // Screen Y grows downward, so this value is the square's upper edge, Inset pixels below
        // the plot, and the constructor's (left, right, bottom, top) order puts the lower edge at
        // bottom + Size. Example: figure left 0, plot left 40 and plot bottom 300 give left =
        // round(20 - 7) = 13, a square spanning X 13..27 and Y 304..318.
        float bottom = MathF.Round(dataRect.Bottom + Inset);
        return new PixelRect(left, left + Size, bottom + Size, bottom);
    }

    /// <summary>
    /// Edges count as inside on all four sides, so a pixel on the outline itself is a hit.
    /// </summary>
    public static bool Contains(PixelRect rect, Pixel pixel)
        => pixel.X >= rect.Left && pixel.X <= rect.Right
            && pixel.Y >= rect.Top && pixel.Y <= rect.Bottom;

    /// <summary>
    /// Strokes of the autoscale indicator: a capital "A" — two slanted sides meeting at
    /// the apex and a crossbar — inset inside the square.
    /// </summary>
    /// <returns>Line segments as (start, end) pairs.</returns>
    public static (Pixel start, Pixel end)[] LetterStrokes(PixelRect square)
    {
        float left = square.Left + LetterPadding;
        float right = square.Right - LetterPadding;
        float top = square.Top + LetterPadding;
        float bottom = square.Bottom - LetterPadding;

        float centerX = (left + right) / 2;
        // With a 14-pixel square the padding leaves an 8×8 box, and the crossbar sits 30% of its
        // height above the baseline (2.4 px). At that height each slanted side has moved 15% of
        // the width inward, so the 22% inset (1.76 px) keeps the bar's ends just inside the legs.
        float barY = bottom - (bottom - top) * 0.3f;
        float barInset = (right - left) * 0.22f;

        return
        [
            (new Pixel(left, bottom), new Pixel(centerX, top)),
            (new Pixel(right, bottom), new Pixel(centerX, top)),
            (new Pixel(left + barInset, barY), new Pixel(right - barInset, barY)),
        ];
    }
}

/// <summary>
/// Draws the autoscale indicator: a small square outline with an "A" inside, in the
/// gap outside the plot's bottom-left corner.
/// </summary>
internal sealed class PerformancePlotAutoIndicatorRenderer : IRenderAction
{
    /// <summary>
    /// Read on every render, so the color follows the mode's current state.
    /// </summary>
    private readonly Func<bool> _isEnabled;

    public PerformancePlotAutoIndicatorRenderer(Func<bool> isEnabled)
    {
        _isEnabled = isEnabled;
    }

    public void Render(RenderPack renderPack)
    {
        // When the strip is too small, the frame renders without the badge.
        if (PerformancePlotAutoIndicator.Rect(renderPack.FigureRect, renderPack.DataRect) is not { } rect)
            return;

        Color color = _isEnabled()
            ? PerformancePlotAutoIndicator.EnabledColor
            : PerformancePlotAutoIndicator.DisabledColor;

        // The half-pixel shift puts the one-pixel outline on pixel centers, so it covers a single
        // row and column instead of spreading across two.
        Drawing.DrawRectangle(renderPack.Canvas, rect.WithDelta(0.5f, 0.5f), renderPack.Paint, new LineStyle() { Color = color, Width = 1 });

        using SKPaint letterPaint = new()
        {
            Color = new SKColor(color.R, color.G, color.B),
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = PerformancePlotAutoIndicator.LetterStrokeWidth,
            StrokeCap = SKStrokeCap.Butt,
        };

        // Each stroke uses the local paint. Its butt caps end exactly at the endpoints, so the
        // legs don't overshoot the apex, and the paint is disposed when Render returns.
        foreach ((Pixel start, Pixel end) in PerformancePlotAutoIndicator.LetterStrokes(rect))
            renderPack.Canvas.DrawLine(start.X, start.Y, end.X, end.Y, letterPaint);
    }
}
