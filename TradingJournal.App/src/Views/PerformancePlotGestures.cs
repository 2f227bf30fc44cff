/*
 * Holds the decisions behind the plot's gestures. HandlesWheel chooses between panning and the
 * default wheel zoom. PanOffset converts a wheel delta into a horizontal pixel shift.
 * IsVerticalDrag tells whether a left drag has moved far enough up or down to follow the cursor
 * vertically.
 */
using Avalonia;
using Avalonia.Input;
using ScottPlot;

namespace TradingJournal.App.Views;

/// <summary>
/// Overrides ScottPlot's default gestures for the performance plot: the mouse wheel
/// pans the X axis (a plain wheel notch does not zoom), Ctrl+wheel keeps zooming both
/// axes, right drag keeps zooming, and a left drag is a time-range selection — it pans
/// the horizontal view while the zoom rectangle follows the cursor vertically as well.
/// </summary>
public static class PerformancePlotGestures
{
    /// <summary>
    /// PanOffset scales by this: a delta of 1 pans 120 px and -0.5 pans -60 px, and the vertical
    /// shift is always 0.
    /// </summary>
    public const double PanPixelsPerNotch = 120;

    /// <summary>
    /// The threshold is inclusive and works in either direction: a drag starting at Y 100 counts at
    /// Y 105 or 95, but not at 104.
    /// </summary>
    public const double VerticalDragThreshold = 5;

    /// <summary>
    /// Only Ctrl and Shift keep the default wheel zoom; a plain wheel pans.
    /// </summary>
    public static bool HandlesWheel(KeyModifiers modifiers)
        => !modifiers.HasFlag(KeyModifiers.Control) && !modifiers.HasFlag(KeyModifiers.Shift);

    /// <summary>
    /// The translation a wheel delta asks for: the vertical wheel delta pans the view
    /// horizontally, <see cref="PanPixelsPerNotch"/> pixels per notch.
    /// </summary>
    public static PixelOffset PanOffset(double wheelDeltaY)
        => new((float)(wheelDeltaY * PanPixelsPerNotch), 0);

    /// <summary>
    /// A left drag follows the cursor's vertical travel once it reaches the threshold;
    /// smaller jitter keeps dragging a pure time-range selection.
    /// </summary>
    public static bool IsVerticalDrag(Point origin, Point current)
        => Math.Abs(current.Y - origin.Y) >= VerticalDragThreshold;
}
